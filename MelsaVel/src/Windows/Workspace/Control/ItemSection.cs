using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// A top-level node of the item tree (Tables, Functions, Sequences): its items and groups, its
    /// expanded state and whether the driver shows it at all.
    /// </summary>
    public class ItemSection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ItemSection(string name)
        {
            this.name = name;
        }

        private string name;
        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>The section's SQL items and item groups, in display order.</summary>
        public List<object> Members { get; } = new List<object>();

        private bool isExpanded;
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        private Visibility groupVisibility = Visibility.Visible;
        public Visibility GroupVisibility
        {
            get => groupVisibility;
            set
            {
                groupVisibility = value;
                OnPropertyChanged(nameof(GroupVisibility));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
