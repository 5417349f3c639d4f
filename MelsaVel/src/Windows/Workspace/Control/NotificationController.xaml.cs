/*
 * Hosts a notification list and scrolls it to the newest entry whenever one is added.
 * RaiseNotification wraps the title, message and state in a view model and appends it to the list
 * view model.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class NotificationController : UserControl
    {
        public NotificationListViewModel Notifications { get; set; }

        public NotificationController()
        {
            Notifications = new NotificationListViewModel();
            // InitializeComponent must come before the subscription below, because
            // NotificationListView exists only after it. The cast requires the ItemsSource to
            // raise collection change events.
            InitializeComponent();

            ((INotifyCollectionChanged)NotificationListView.ItemsSource).CollectionChanged +=
            (object s, NotifyCollectionChangedEventArgs e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    // The scroll runs after a short delay rather than inside the change event. The
                    // continuation runs off the UI thread, so the call is dispatched back to it.
                    Task.Delay(5).ContinueWith((__) =>
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            // This scrolls to the last item, not to the item that was just added.
                            NotificationListView.ScrollIntoView(NotificationListView.Items[NotificationListView.Items.Count - 1]);
                        });
                    });
                }
            };
        }

        public void RaiseNotification(string title, string message, NotificationState state)
        {
            var n = new NotificationViewModel(title, message, state);
            Notifications.AddNotification(n);
        }
    }
}
