/*
 * Provides the notification view models. ViewModelBase raises PropertyChanged and takes the
 * caller's member name when no name is given. The list view model holds the notifications in an
 * ObservableCollection, so each AddNotification raises a collection change that bound views can
 * react to.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class NotificationListViewModel: ViewModelBase
    {
        public NotificationListViewModel()
        {
            this.NotificationList = new ObservableCollection<NotificationViewModel>();
        }

        /// <summary>
        /// The property is get-only, so the collection instance set in the constructor is kept, and
        /// subscribers to its changes stay attached.
        /// </summary>
        public ObservableCollection<NotificationViewModel> NotificationList { get; }

        public void AddNotification(NotificationViewModel notification)
        {
            this.NotificationList.Add(notification);
        }
    }
}
