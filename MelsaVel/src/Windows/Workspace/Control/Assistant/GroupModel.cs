/*
 * Models a group node holding ItemModel children for data binding. IsSelected is recomputed from
 * the children on each read, and its setter pushes one value to every child. Font values come from
 * the application settings on each read. IsLoaded and IsLoading are plain fields that raise no
 * change notification.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Base;


namespace MelsaVel.Source.Windows.Workspace.Control.Assistant
{
    public class GroupModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Name { get; set; }
        public string Type { get; set; }
        public ObservableCollection<ItemModel> Items { get; set; }

        bool isExpanded;

        public GroupModel (string name, string type)
        {
            this.Name = name;
            this.Type = type;
            this.Items = new ObservableCollection<ItemModel>();
        }

        internal bool IsUpdatingSelection { get; private set; }

        public string FontFamily { get => AppDelegate.AppSetting.GetLeftSideBarFontFamily(); }
        public double FontSize { get => AppDelegate.AppSetting.GetLeftSideBarFontSize(); }
        public string FontWeight { get => AppDelegate.AppSetting.GetLeftSideBarFontWeight(); }
        public string FontStyle { get => AppDelegate.AppSetting.GetLeftSideBarFontStyle(); }

        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                this.isExpanded = value;
                // Raised on every set, even when the value does not change.
                OnPropertyChanged("IsExpanded");
            }
        }

        public bool IsGroup { get => true; }

        public bool IsSelected
        {
            // An empty group reads false. Otherwise it is true only when every item is selected,
            // so 2 of 3 selected gives false.
            get => Items.Count == 0 ? false : Items.ToList().FindAll(o => o.IsSelected).Count == Items.Count;
            set
            {
                // True only while the loop below assigns the children, then false again.
                this.IsUpdatingSelection = true;

                foreach (var item in Items)
                    item.IsSelected = value;

                this.IsUpdatingSelection = false;

                // Raised once after all children are set. With no items the getter still reads
                // false after setting true.
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsLoaded = false;
        public bool IsLoading = false;
    }
}
