using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// A folder of connections (and of other groups) in a connection list. Its settings live in
    /// Raw, the record of ConnectionGroups.plist of its source; Members is filled when the tree is
    /// built and is no part of the record.
    /// </summary>
    public class ConnectionGroup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public Dictionary<string, object> Raw { get; private set; } = new Dictionary<string, object>();

        public string SourceID { get; set; } = "local";

        public ConnectionItemKey Key => new ConnectionItemKey(SourceID, ID);

        public string ID { get; set; } = "";
        public string GroupID { get; set; } = "";
        public string Name { get; set; } = "";

        private bool isExpanded;
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                if (isExpanded == value) return;
                isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                OnPropertyChanged(nameof(Expanded));
            }
        }

        public bool Expanded => IsExpanded;

        public ObservableCollection<object> Members { get; } = new ObservableCollection<object>();

        /// <summary>
        /// Nothing hides a connection group (the list's search filters members), so it is always
        /// shown, as the SQL item groups show theirs.
        /// </summary>
        public Visibility GroupVisibility => Visibility.Visible;

        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value) return;
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>The group's own icon from its source's folder; null when it has none or it can't be read.</summary>
        public BitmapImage GroupIconSource
        {
            get
            {
                var data = ConnectionService.GroupIcon(Key);
                if (data == null) return null;
                try
                {
                    var bitmap = new BitmapImage();
                    using (var stream = new MemoryStream(data))
                    {
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                    }
                    return bitmap;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>Reads the record; the dictionary itself is kept, as the list file holds it.</summary>
        public void InitData(Dictionary<string, object> raw, string sourceID)
        {
            Raw = raw ?? new Dictionary<string, object>();
            SourceID = string.IsNullOrEmpty(sourceID) ? "local" : sourceID;
            ID = String("ID");
            GroupID = String("GroupID");
            Name = String("Name");
            // "IsExpaned" is the key's older spelling, read when the newer one is missing.
            isExpanded = Raw.ContainsKey("IsExpanded") ? Flag("IsExpanded") : Flag("IsExpaned");
        }

        public Dictionary<string, object> BuildRaw()
        {
            var raw = new Dictionary<string, object>(Raw);
            raw["ID"] = ID ?? "";
            raw["GroupID"] = GroupID ?? "";
            raw["Name"] = Name ?? "";
            raw["IsExpanded"] = IsExpanded ? 1 : 0;
            return raw;
        }

        /// <summary>Writes the changed settings to the listed group, and its source writes its file.</summary>
        public void Save()
        {
            if (string.IsNullOrWhiteSpace(ID)) return;
            var values = BuildRaw();
            lock (ConnectionService.ConnectionListLoadLock)
            {
                var canonical = ConnectionService.FindGroup(Key) ?? this;
                var changed = ConnectionRecords.Changes(canonical.Raw, values);
                if (changed.Count == 0) return;
                ConnectionService.CommitGroupChangesLocked(canonical, changed);
                if (!ReferenceEquals(canonical, this)) canonical.InitData(canonical.Raw, canonical.SourceID);
            }
        }

        public Dictionary<string, object> SavedValues(IEnumerable<string> keys) => ConnectionRecords.Pick(BuildRaw(), keys);

        private string String(string key) => Raw.TryGetValue(key, out var value) && value != null ? value.ToString() : "";

        private bool Flag(string key)
        {
            if (!Raw.TryGetValue(key, out var value) || value == null) return false;
            if (value is bool flag) return flag;
            return int.TryParse(value.ToString(), out var number) && number == 1;
        }
    }
}
