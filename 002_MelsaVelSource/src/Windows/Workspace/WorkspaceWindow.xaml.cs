using System;
using System.ComponentModel;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The workspace window: one tab a connection, each hosting a workspace.
    /// </summary>
    public partial class WorkspaceWindow
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public WorkspaceWindow()
        {
            InitializeComponent();
            // The free plan's workspace limit reads this count.
            AppDelegate.WorkspaceCount++;
            Closed += (sender, e) => AppDelegate.WorkspaceCount--;
        }

        /// <summary>
        /// Opens the connection in a new tab, on the given database, restoring the cached tab state
        /// when one is given.
        /// </summary>
        public void AddConnection(Connection connection, string databaseName = null, WorkspaceCache.WorkspaceItemCache cache = null)
        {
            var tab = new WorkspaceTabItem(connection, databaseName, cache);
            WorkspaceTab.Items.Add(tab);
            WorkspaceTab.SelectedItem = tab;
        }
    }
}
