using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Watches a folder (and its subfolders) for changes to the files matching a filter, and raises
    /// <see cref="OnChanged"/> on the UI thread, once for a burst of changes, with itself as sender.
    /// A folder that does not exist yet is made, so a later file in it is seen.
    /// </summary>
    public class DirectoryWatcher
    {
        /// <summary>Changes closer together than this count as one.</summary>
        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(300);

        private readonly FileSystemWatcher watcher;
        private readonly DispatcherTimer timer;
        private bool isClosed;

        public event EventHandler OnChanged;

        public DirectoryWatcher(string path, string filter, NotifyFilters notifyFilters)
        {
            Directory.CreateDirectory(path);
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = Quiet };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!isClosed) OnChanged?.Invoke(this, EventArgs.Empty);
            };
            watcher = new FileSystemWatcher(path, string.IsNullOrEmpty(filter) ? "*.*" : filter)
            {
                NotifyFilter = notifyFilters,
                IncludeSubdirectories = true,
            };
            watcher.Changed += Changed;
            watcher.Created += Changed;
            watcher.Deleted += Changed;
            watcher.Renamed += Changed;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>Stops watching; no change is reported after this.</summary>
        public void Close()
        {
            isClosed = true;
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
            timer.Dispatcher.BeginInvoke(new Action(timer.Stop));
        }

        private void Changed(object sender, FileSystemEventArgs e)
        {
            if (isClosed) return;
            // Each change restarts the wait, so a burst is reported once it has settled.
            timer.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (isClosed) return;
                timer.Stop();
                timer.Start();
            }));
        }
    }
}
