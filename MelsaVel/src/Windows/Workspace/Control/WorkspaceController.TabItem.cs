/*
 * Wraps a WorkspaceController as the content of a tab for one connection. The tab header and
 * tooltip are refreshed whenever the controller raises DatabaseChanged. Loading starts either in
 * the constructor or later through StartPreloadedLoading. A flag makes sure loading starts at most
 * once. The tab also reports pending SQL for unsaved edits, shuts down its database service, and
 * builds a cache record of its connection, database, schema, panes and metrics state.
 */
using Microsoft.ClearScript;
using Snowflake.Data.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class WorkspaceController : UserControl, INotifyPropertyChanged
    {
        public delegate void OpenMetricsEventHandler(DatabaseService databaseSv);

        public delegate void ToolBarEventHandler(object sender, object data);
    }

    public class WorkspaceTabItem : TabItemBase
    {
        public Connection Conn { get; private set; }
        public WorkspaceController Workspace {  get; private set; }
        public bool ShouldShowConnectionName { get; set; }
        /// <summary>
        /// Set by whichever path starts loading first, either the constructor or
        /// StartPreloadedLoading, so the connection is never loaded twice.
        /// </summary>
        private bool loadingStarted;

        /// <summary>
        /// The public path starts loading the connection immediately.
        /// </summary>
        public WorkspaceTabItem(Connection connection,string databaseName, WorkspaceCache.WorkspaceItemCache cache) : this(connection, databaseName, cache, false)
        {
        }

        public string Description { get; set; } = "";

        private WorkspaceTabItem(Connection connection, string databaseName, WorkspaceCache.WorkspaceItemCache cache, bool deferLoading)
        {
            ConnectionService.EnsureStatusColorIndex(connection);
            Conn = connection;
            this.Workspace = new WorkspaceController(connection, cache);
            
            // Null or blank names keep the controller's own database, and the name is only
            // assigned when it differs.
            if (databaseName != null && !String.IsNullOrWhiteSpace(databaseName) && Workspace.DatabaseSv.DatabaseName != databaseName)
            {
                Workspace.DatabaseSv.DatabaseName = databaseName;
            }

            // Removed again in CloseContent.
            Workspace.DatabaseChanged += WorkspaceDatabaseChanged;
            if (!deferLoading)
            {
                loadingStarted = true;
                // This call is not awaited. The constructor goes on while the database is still
                // null, so the header built below shows the loading text.
                Workspace.LoadConnectionAsync();
            }

            // The negative left margin shifts the workspace 4 units left inside the tab.
            this.Workspace.Margin = new Thickness(-4, 0, 0, 0);
            this.Content = this.Workspace;

            UpdateForeground();

            UpdateHeader();
        }

        /// <summary>
        /// Builds the tab without loading anything. Loading begins when StartPreloadedLoading is
        /// called.
        /// </summary>
        internal static WorkspaceTabItem CreatePreloaded(Connection connection, string databaseName, WorkspaceCache.WorkspaceItemCache cache)
        {
            return new WorkspaceTabItem(connection, databaseName, cache, true);
        }

        /// <summary>
        /// Returns at once if loading has already begun. Otherwise the semaphore is passed on to
        /// the controller's preloaded load.
        /// </summary>
        internal void StartPreloadedLoading(SemaphoreSlim interactivePromptGate)
        {
            if (loadingStarted)
                return;
            loadingStarted = true;
            Workspace.LoadPreloadedConnectionAsync(interactivePromptGate);
        }

        public void SetSingleTab()
        {
            Visibility = Visibility.Collapsed;
        }
        public void SetMultipleTabs()
        {
            Visibility = Visibility.Visible;
        }

        public List<string> PendingChangeQueries()
        {
            if (Workspace.DatabaseSv != null)
            {
                Workspace.WPSplitView.CommitQueryResultEdits(); // A table edit on a bare result page is still a pending change: promote it to an explicit editable page before reporting (same rule as closing the tab).
                // Produces the SQL for outstanding edits, and an empty list when there is no
                // database service.
                return DatabaseHelper.GenerateSQL(Workspace.DatabaseSv);
            }
            return new List<string>();
        }

        public void CloseContent()
        {
            Workspace.DatabaseChanged -= WorkspaceDatabaseChanged;
            Workspace.CloseContent();
        }

        public void Shutdown()
        {
            // Transfers owned by this service are stopped first, then the service is shut down and
            // its tasks cancelled.
            TransferOperation.StopOwned(Workspace.DatabaseSv);
            Workspace.DatabaseSv.Shutdown();
            Workspace.DatabaseSv.CancelTasks();
        }

        public void HandleEsc()
        {
            Workspace.WPSplitView.HandleEsc();
        }
        public void UpdateForeground()
        {
            if (Conn != null)
                UpdateConnectionForeground(Conn);
        }

        public void ReloadTheme()
        {
            Workspace.WPSplitView.ReloadTheme();
            Workspace.ReloadTheme();
        }

        public void UpdateHeader()
        {
            // Without a database service the header and description stay as they are.
            if (Workspace.DatabaseSv == null)
                return;
            if (ShouldShowConnectionName)
            {
                // For example, connection "Prod DB" with database "sales" gives "Prod DB : sales",
                // with every space replaced by a no-break space.
                this.Header = (Conn.Name + " : " + Workspace.DatabaseSv.DatabaseName).Replace(' ', '\u00A0'); // Keep all normal spaces as non-wrapping tab title spaces.
            }
            else
            {
                this.Header = (Workspace.DatabaseSv.DatabaseName ?? "").Replace(' ', '\u00A0'); // Keep all normal spaces as non-wrapping tab title spaces.
            }
            // A null database object is taken to mean loading is still under way. Otherwise the
            // tooltip is formatted from the version, connection name and database name.
            if (Workspace.DatabaseSv.database == null)
                Description = Localizer.Localized("Loading_dots");
            else
                Description = string.Format(Localizer.Localized("Tooltip_workspace_tab_header"), Workspace.DatabaseSv.database.Version, Conn.Name, Workspace.DatabaseSv.DatabaseName);
            // Description is a plain property, so the change is raised by hand for bindings to
            // pick it up.
            OnPropertyChanged(nameof(Description));
        }
        void WorkspaceDatabaseChanged(object sender, EventArgs e)
        {
            UpdateHeader();
        }

        #region Local cache
        /// <summary>
        /// Returns null when there is no workspace, no connection or a blank connection ID.
        /// MetricsOpened is true when some metrics tab's DatabaseSv compares equal to this
        /// workspace's. A missing database or schema is stored as an empty string.
        /// </summary>
        public WorkspaceCache.WorkspaceItemCache BuildCache(List<MetricsTabItem> metrics)
        {
            if (Workspace == null || Conn == null || string.IsNullOrWhiteSpace(Conn.ID))
                return null;
            bool metricsOpened = metrics.Find(o => o.Metrics.DatabaseSv == Workspace.DatabaseSv) != null;
            return new WorkspaceCache.WorkspaceItemCache
            {
                WorkspaceId = Conn.ID,
                SourceId = Conn.SourceID,
                Database = Workspace.DatabaseSv?.DatabaseName ?? "",
                Schema = Workspace.ItemListControl?.SelectedSchema() ?? "",
                Panes = Workspace.WPSplitView.BuildCache(),
                MetricsOpened = metricsOpened
            };
        }
        #endregion
    }
}
