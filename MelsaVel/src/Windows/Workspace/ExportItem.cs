/*
 * Wraps one SQLItem as a selectable entry in an export tree, reading Name, LastName and Type from
 * Ref on each get, so Ref must be set before they are read. Three flags choose whether the item's
 * data, structure and drop statement are exported, and each setter raises a change under the
 * property's name. Font properties read the left side bar settings from AppDelegate.AppSetting.
 */
using Newtonsoft.Json;
using System;

using System.ComponentModel;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Workspace
{
    public class ExportItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public SQLItem Ref { get; set; }
        public string Name => Ref.Name;
        public string LastName => Ref.LastName;
        public string FontFamily => AppDelegate.AppSetting.GetLeftSideBarFontFamily();
        public double FontSize => AppDelegate.AppSetting.GetLeftSideBarFontSize();
        public string FontWeight => AppDelegate.AppSetting.GetLeftSideBarFontWeight();
        public string FontStyle => AppDelegate.AppSetting.GetLeftSideBarFontStyle();
        public string Type => Ref.Type;

        private bool includeData = false;
        private bool includeStructure = false;
        private bool includeDrop = false;

        public bool IncludeData
        {
            get => includeData;
            set
            {
                includeData = value;
                OnPropertyChanged("IncludeData");
            }
        }

        public bool IncludeStructure
        {
            get => includeStructure;
            set
            {
                includeStructure = value;
                OnPropertyChanged("IncludeStructure");
            }
        }

        public bool IncludeDrop
        {
            get => includeDrop;
            set
            {
                includeDrop = value;
                OnPropertyChanged("IncludeDrop");
            }
        }

        /// <summary>
        /// Reads false, the opposite of ExportGroup.IsGroup.
        /// </summary>
        public bool IsGroup => false;

        /// <summary>
        /// Always reads false and ignores writes, giving items the same IsExpanded member as
        /// ExportGroup.
        /// </summary>
        public bool IsExpanded { get => false; set { } }

        public ExportItem(SQLItem @ref)
        {
            Ref = @ref;
        }
    }
}
