using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// One day of a connection's query history: a folder of .sql files, newest first.
    /// </summary>
    public class HistoryDaySection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public HistoryDaySection(string path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(path);
        }

        public string Name { get; }
        public string Path { get; }
        public ObservableCollection<Query> Members { get; } = new ObservableCollection<Query>();

        private bool isExpanded;
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        /// <summary>
        /// Reads the day's files again, the newest first.
        /// </summary>
        public void Reload()
        {
            Members.Clear();
            try
            {
                foreach (var file in new DirectoryInfo(Path).EnumerateFiles("*.sql").OrderByDescending(file => file.CreationTime))
                {
                    var query = Query.FromPath(file.FullName);
                    if (query == null)
                        continue;
                    query.Name = file.CreationTime.ToLongTimeString();
                    query.FolderName = Name;
                    query.IsHistory = true;
                    Members.Add(query);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                AppDelegate.Logger("Read history day error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The history tab's tree: the queries run on the connection, one folder a day under
    /// HistoryPath\connection ID. A double click (or Enter) opens a query in the editor,
    /// Ctrl+Enter runs it.
    /// </summary>
    public class HistoryTreeView : TreeView
    {
        public delegate void HistoryQueryOpenedEventHandler(Query query, bool execute);

        public event HistoryQueryOpenedEventHandler HistoryQueryOpened;
        /// <summary>Raised with the saved Query as sender.</summary>
        public event EventHandler HistorySavedHandler;
        public event EventHandler HistoryReloadHandler;

        public DatabaseService DatabaseSv { get; set; }

        private readonly ObservableCollection<HistoryDaySection> Days = new ObservableCollection<HistoryDaySection>();
        private bool NeedReload = true;

        public HistoryTreeView()
        {
            ItemsSource = Days;
            MouseDoubleClick += HistoryMouseDoubleClick;
            KeyDown += HistoryKeyDown;
        }

        private string HistoryFolder => Path.Combine(HistoryService.HistoryPath(), DatabaseSv?.connection?.ID ?? "");

        public void SetNeedReload()
        {
            NeedReload = true;
        }

        public void ReloadHistoryIfNeeded()
        {
            if (NeedReload)
                ReloadHistory();
        }

        /// <summary>
        /// Lists the day folders again; the days that were open stay open, and the newest day is
        /// open the first time.
        /// </summary>
        public void ReloadHistory()
        {
            NeedReload = false;
            var expanded = Days.Where(day => day.IsExpanded).Select(day => day.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            bool firstLoad = Days.Count == 0;
            Days.Clear();
            if (DatabaseSv?.connection != null)
            {
                foreach (var path in HistoryService.HistoryDays(HistoryFolder))
                {
                    var day = new HistoryDaySection(path);
                    day.Reload();
                    day.IsExpanded = expanded.Contains(path) || (firstLoad && Days.Count == 0);
                    Days.Add(day);
                }
            }
            HistoryReloadHandler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows a query saved by this workspace: its day is read again, or the days are listed
        /// again when the day is new.
        /// </summary>
        public void ReloadHistoryGroupIfNeeded(Query query)
        {
            var dayPath = query.GetGroupPath();
            var day = Days.FirstOrDefault(item => HistoryService.IsSamePath(item.Path, dayPath));
            if (day == null)
            {
                ReloadHistory();
                return;
            }
            if (day.Members.Any(member => HistoryService.IsSamePath(member.FilePath, query.FilePath)))
                return;
            day.Reload();
        }

        /// <summary>
        /// Writes the query to a new entry in today's folder and tells the workspace.
        /// </summary>
        public void SaveHistory(string queryText)
        {
            var query = HistoryService.SaveHistory(DatabaseSv?.connection, queryText);
            if (query != null)
                HistorySavedHandler?.Invoke(query, EventArgs.Empty);
        }

        private void HistoryMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedItem is Query query)
            {
                HistoryQueryOpened?.Invoke(query, false);
                e.Handled = true;
            }
        }

        private void HistoryKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && SelectedItem is Query query)
            {
                HistoryQueryOpened?.Invoke(query, (Keyboard.Modifiers & ModifierKeys.Control) != 0);
                e.Handled = true;
            }
        }
    }
}
