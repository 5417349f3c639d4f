using System.ComponentModel;
using System.Windows;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class WorkspaceWindow : Window, INotifyPropertyChanged
    {
    }
}
