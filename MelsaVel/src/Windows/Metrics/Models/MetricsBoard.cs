/*
 * Holds one saved board: its ID, display flags, object list and document. IsExpanded and
 * IsSelected raise PropertyChanged so bindings update. The constructor takes the name and creation
 * time from the file path, or uses a blank name and the current time when there is none, then
 * calls FetchData. FetchData reads the board's JSON file, overwrites the ID and flags, and
 * rebuilds Objects from the document items through MetricsBoardStore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using MelsaVel.Source.Windows.Metrics.Board;

namespace MelsaVel.Source.Windows.Metrics.Models
{
    public class MetricsBoard : INotifyPropertyChanged
    {
        private bool isExpanded;
        private bool isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts as a new lowercase GUID and is replaced by the file's id when that id is present
        /// and non-blank.
        /// </summary>
        public string ID { get; set; } = null!;
        public string Name { get; set; }
        public string? FilePath { get; set; }
        public bool IsStopRefresh { get; set; }
        public bool IsLocked { get; set; }
        public bool IsShowGrid { get; set; } = true;
        public bool IsShowConnections { get; set; } = true;
        public bool IsDeleted;
        
        public ObservableCollection<MetricsObject> Objects { get; set; } = new ObservableCollection<MetricsObject>();
        public MetricsBoardDocument Document { get; private set; } = new MetricsBoardDocument();
        public readonly DateTime CreatedDate;
        
        public bool IsLoaded;

        public MetricsBoard(string? path)
        {
            ID = Guid.NewGuid().ToString().ToLower();
            FilePath = path;
            if (!string.IsNullOrEmpty(path))
            {
                Name = Path.GetFileNameWithoutExtension(path);
                CreatedDate = File.GetCreationTime(path);
            }
            else
            {
                Name = "";
                CreatedDate = DateTime.Now;
            }
            
            FetchData();
        }
        
        /// <summary>
        /// Returns with nothing changed when the file is missing, FilePath is null, the text is
        /// blank, or the JSON is not an object. Missing or non-boolean flags fall back to grid and
        /// connections shown, refresh and lock off. Each item from PlacingUnpositioned must be a
        /// dictionary, since the typed foreach casts it.
        /// </summary>
        public void FetchData()
        {
            if (!File.Exists(FilePath)) return;
            var json = File.ReadAllText(FilePath);
            if (string.IsNullOrWhiteSpace(json)) return;
            if (JsonHelper.Deserialize(json) is not Dictionary<string, object> data)
            {
                return;
            }
            
            // When present, id must be a string, because it is cast directly.
            ID = data.ContainsKey("id") && !string.IsNullOrWhiteSpace(data["id"]?.ToString() ?? "")
                ? (string)data["id"]
                : Guid.NewGuid().ToString().ToLower();
            IsShowGrid = data.ContainsKey("is_show_grid") && data["is_show_grid"] is bool isShowGrid ? isShowGrid : true;
            IsShowConnections = data.ContainsKey("is_show_connections") && data["is_show_connections"] is bool isShowConnections ? isShowConnections : true;
            IsStopRefresh = data.ContainsKey("is_stop_refresh") && data["is_stop_refresh"] is bool isStopRefresh && isStopRefresh;
            IsLocked = data.ContainsKey("is_locked") && data["is_locked"] is bool isLocked && isLocked;
            
            Objects.Clear();
            Document = MetricsBoardStore.Document(data);
            foreach (Dictionary<string, object> object1 in MetricsBoardStore.PlacingUnpositioned(Document.Items))
            { 
                Objects.Add(new MetricsObject(object1));
            }
        }
    }
}
