using System;
using System.ComponentModel;
using System.IO;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// A saved query: a .sql file among the favorites or the history, with its name, tags and
    /// file dates.
    /// </summary>
    public class Query : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Query(string name, string filePath, string tags)
        {
            Name = name;
            FilePath = filePath;
            Tags = tags ?? "";
        }

        public string Name { get; set; }
        public string FilePath { get; set; }
        /// <summary>Comma-separated keywords the query is found by.</summary>
        public string Tags { get; set; }
        public string DisplayName { get; set; }
        /// <summary>The folder shown for the query (the favorites group or the history day).</summary>
        public string FolderName { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public bool IsHistory { get; set; }
        public double Score { get; set; }

        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>A query with no file behind it yet.</summary>
        public bool IsNew => string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath);

        /// <summary>The folder the query's file is in.</summary>
        public string GetGroupPath()
        {
            return Path.GetDirectoryName(FilePath);
        }

        /// <summary>The folder name shown beside the query when it is listed alone.</summary>
        public string ContainingFolder => !string.IsNullOrEmpty(FolderName) ? FolderName : Path.GetFileName(GetGroupPath() ?? "");

        /// <summary>The query saved in a file, or null when there is no such file.</summary>
        public static Query FromPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            return new Query(Path.GetFileNameWithoutExtension(path), path, "")
            {
                DisplayName = Path.GetFileName(path),
                CreatedDate = File.GetCreationTime(path),
                ModifiedDate = File.GetLastWriteTime(path),
                FolderName = Path.GetDirectoryName(path)
            };
        }
    }
}
