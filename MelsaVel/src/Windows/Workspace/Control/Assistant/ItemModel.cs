/*
 * Wraps a SQLItem as a selectable leaf that uses the same binding property names as GroupModel.
 * Name, LastName and Type are read through Ref on every access.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Workspace.Control.Assistant
{
    public class ItemModel: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Must be non-null before Name, LastName or Type is read.
        /// </summary>
        public SQLItem Ref { get; set; }

        public string Name { get => Ref.Name; }
        public string LastName { get => Ref.LastName; }
        public string FontFamily { get => AppDelegate.AppSetting.GetLeftSideBarFontFamily(); }
        public double FontSize { get => AppDelegate.AppSetting.GetLeftSideBarFontSize(); }
        public string FontWeight { get => AppDelegate.AppSetting.GetLeftSideBarFontWeight(); }
        public string FontStyle { get => AppDelegate.AppSetting.GetLeftSideBarFontStyle();  }
        public string Type { get => Ref.Type; }
        public bool IsGroup { get => false; }

        /// <summary>
        /// Always false, and assignments are ignored.
        /// </summary>
        public bool IsExpanded { get => false; set { } }

        bool includeData;
        /// <summary>
        /// Backed by includeData. The setter returns early when the value is unchanged, so repeated
        /// assignments from a group raise no event.
        /// </summary>
        public bool IsSelected { get => includeData; set { if (includeData == value) return; includeData = value; OnPropertyChanged("IsSelected"); } }

        bool includeStructure;
        /// <summary>
        /// Unlike IsSelected, this raises a change on every set, even for the same value.
        /// </summary>
        public bool IncludeStructure { get => includeStructure; set { this.includeStructure = value; OnPropertyChanged("IncludeStructure"); } }

        bool includeDrop;
        public bool IncludeDrop { get => includeDrop; set { this.includeDrop = value; OnPropertyChanged("IncludeDrop"); } }

        public ItemModel(SQLItem @ref)
        {
            this.Ref = @ref;
        }
    }
}
