
/*
 * Holds one notification's title, trimmed message and state, all set once in the constructor and
 * exposed read-only.
 */
namespace MelsaVel.Source.Windows.Workspace.Control {
    public class NotificationViewModel : ViewModelBase {
        public NotificationViewModel(string title, string message, NotificationState state) {
            Title = title;
            Message = message.Trim();
            State = state;
        }

        public string Title { get; }
        public string Message { get; }
        public NotificationState State { get; }
    }
}
