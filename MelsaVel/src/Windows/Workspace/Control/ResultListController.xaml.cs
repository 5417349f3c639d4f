/*
 * Code-behind for a user control that binds its tree view to a plain list of result objects. It
 * also exposes a pin flag whose changes are announced through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Interaction logic for ResultListController.xaml
    /// </summary>
    public partial class ResultListController : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// A plain List raises no change notifications, so items added after binding do not refresh
        /// the tree view by themselves.
        /// </summary>
        public readonly List<object> ResultSource = [];

        public ResultListController()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates ResultTreeView from the XAML.
            ResultTreeView.ItemsSource = ResultSource;
        }

        /// <summary>
        /// Setting this property directly raises no PropertyChanged; only MakePinned announces the
        /// change.
        /// </summary>
        public bool IsPinned { get; set; } = false;
        public void MakePinned(bool isPinned)
        {
            this.IsPinned = isPinned;
            OnPropertyChanged(nameof(IsPinned));
        }
    }
}
