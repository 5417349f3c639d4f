/*
 * A workspace tab that hosts a MetricsController for one database service and titles itself the
 * same way as the other workspace tabs. It re-raises the board's changes as its own BoardChanged
 * event. CloseContent only closes the controller, while Shutdown shuts down the database service
 * and cancels its tasks. Pending change queries come from the SQL that DatabaseHelper generates
 * for that service.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics;
using MelsaVel.Source.Windows.Metrics.Models;

namespace MelsaVel.Source.Windows.Workspace.Control;

public class MetricsTabItem : TabItemBase
{
    public readonly Connection Conn;
    public readonly MetricsController Metrics;
    public event EventHandler BoardChanged;
    public string Description { get; set; } = "";
    public bool ShouldShowConnectionName { get; set; }

    /// <summary>
    /// willAddObject goes straight to the controller, including the default null.
    /// </summary>
    public MetricsTabItem(DatabaseService databaseSv, WorkspaceWindow workspace, MetricsObject willAddObject = null)
    {
        ConnectionService.EnsureStatusColorIndex(databaseSv.connection);
        this.Conn = databaseSv.connection;
        this.Metrics = new MetricsController(databaseSv, workspace, willAddObject);
        this.Metrics.Setup();
        this.Metrics.Margin = new Thickness(-4, 0, 0, 0);
        // Re-raised with the tab as sender, so listeners can tell which tab's board changed.
        this.Metrics.BoardChanged += (o, e) =>
        {
            BoardChanged?.Invoke(this, e);
        };
        this.Content = this.Metrics;
        UpdateForeground();
        UpdateHeader();
    }

    public void SetSingleTab()
    {
        Visibility = Visibility.Collapsed;
    }

    public void SetMultipleTabs()
    {
        Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns an empty list when the controller has no database service.
    /// </summary>
    public List<string> PendingChangeQueries()
    {
        if (this.Metrics.DatabaseSv != null)
        {
            return DatabaseHelper.GenerateSQL(this.Metrics.DatabaseSv);
        }
        return new List<string>();
    }

    public void CloseContent()
    {
        Metrics.Close();
    }

    /// <summary>
    /// Unlike CloseContent, this stops the database service itself and cancels its queued tasks.
    /// </summary>
    public void Shutdown()
    {
        Metrics.DatabaseSv.Shutdown();
        Metrics.DatabaseSv.CancelTasks();
    }

    public void HandleEsc()
    {
    }

    public void UpdateForeground()
    {
        if (Conn != null)
        {
            UpdateConnectionForeground(Conn);
        }
    }

    public void ReloadTheme()
    {
    }

    /// <summary>
    /// Spaces in the header become non-breaking spaces to keep it on one line. The tooltip shows a
    /// loading text until the driver exists, then the driver's version, the connection name and the
    /// database name.
    /// </summary>
    public void UpdateHeader()
    {
        if (Metrics.DatabaseSv == null)
        {
            return;
        }

        if (ShouldShowConnectionName)
        {
            this.Header = (Conn.Name + " : " + Metrics.DatabaseSv.DatabaseName).Replace(' ', '\u00A0');
        }
        else
        {
            this.Header = (Metrics.DatabaseSv.DatabaseName ?? "").Replace(' ', '\u00A0');
        }
        if (Metrics.DatabaseSv.database == null)
        {
            this.Description = Localizer.Localized("Loading_dots");
        }
        else
        {
            this.Description = string.Format(Localizer.Localized("Tooltip_workspace_tab_header"), Metrics.DatabaseSv.database.Version, Conn.Name, Metrics.DatabaseSv.DatabaseName);
        }
        OnPropertyChanged("Description");
    }

    /// <summary>
    /// Recomputes the header and tooltip when the attached database changes.
    /// </summary>
    private void WorkspaceDatabaseChanged(object sender, EventArgs e)
    {
        UpdateHeader();
    }
}
