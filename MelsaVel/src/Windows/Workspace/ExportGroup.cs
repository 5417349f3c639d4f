/*
 * Holds one named group of ExportItem entries in an export tree, with checkbox-style flags that
 * both summarise and drive its items. Each Include flag reads true only when the group has items
 * and every item has that flag set. Writing a flag copies the value onto every item, then raises
 * the group's own change notification. Font properties read the left side bar settings from
 * AppDelegate.AppSetting on each get, and IsGroup returns true where ExportItem returns false.
 */
using System;
using System.Linq;

using System.Collections.ObjectModel;
using System.ComponentModel;

namespace MelsaVel.Source.Windows.Workspace
{
    public class ExportGroup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Name { get; set; }
        public string Type { get; set; }
        public ObservableCollection<ExportItem> Items { get; set; }
        public string FontFamily => AppDelegate.AppSetting.GetLeftSideBarFontFamily();
        public double FontSize => AppDelegate.AppSetting.GetLeftSideBarFontSize();
        public string FontWeight => AppDelegate.AppSetting.GetLeftSideBarFontWeight();
        public string FontStyle => AppDelegate.AppSetting.GetLeftSideBarFontStyle();

        private bool isExpanded = false;
        /// <summary>
        /// Raises a change on every set, even when the value is unchanged.
        /// </summary>
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        public bool IncludeData
        {
            // An empty group reads false; with three items of which two include data the count is
            // 2, not 3, so this reads false.
            get { return Items.Count == 0 ? false : Items.ToList().FindAll(o => o.IncludeData).Count == Items.Count; }
            set
            {
                // Each item raises its own change inside the loop; the group's change comes only
                // after all items are updated.
                foreach (var item in Items)
                {
                    item.IncludeData = value;
                }
                OnPropertyChanged("IncludeData");
            }

        }

        public bool IncludeStructure
        {
            get { return Items.Count == 0 ? false : Items.ToList().FindAll(o => o.IncludeStructure).Count == Items.Count; }
            set
            {
                foreach (var item in Items)
                {
                    item.IncludeStructure = value;
                }
                OnPropertyChanged("IncludeStructure");
            }

        }

        public bool IncludeDrop
        {
            get { return Items.Count == 0 ? false : Items.ToList().FindAll(o => o.IncludeDrop).Count == Items.Count; }
            set
            {
                foreach (var item in Items)
                {
                    item.IncludeDrop = value;
                }
                OnPropertyChanged("IncludeDrop");
            }
        }

        public bool IsLoaded = false;
        public bool IsLoading = false;

        public bool IsGroup => true;

        public ExportGroup(string name, string type)
        {
            Name = name;
            Type = type;
            Items = new ObservableCollection<ExportItem>();
        }
    }
}
