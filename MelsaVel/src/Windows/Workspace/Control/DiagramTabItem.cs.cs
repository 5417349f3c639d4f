/*
 * A workspace tab that hosts a DiagramController for one database service and titles itself from
 * the connection and database names. Both CloseContent and Shutdown close the diagram, and the tab
 * never reports pending change queries.
 */
using System.Collections.Generic;
using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Diagram;

namespace MelsaVel.Source.Windows.Workspace.Control;

public class DiagramTabItem : TabItemBase
{
    public readonly Connection Conn;
    public readonly DiagramController Diagram;
    public string Description { get; set; } = "";
    public bool ShouldShowConnectionName { get; set; }

    /// <summary>
    /// The status colour index is ensured first because UpdateForeground colours the tab from that
    /// connection.
    /// </summary>
    public DiagramTabItem(DatabaseService databaseSv, WorkspaceWindow workspace)
    {
        ConnectionService.EnsureStatusColorIndex(databaseSv.connection);
        this.Conn = databaseSv.connection;
        this.Diagram = new DiagramController(databaseSv, workspace);
        this.Diagram.Setup();
        this.Diagram.Margin = new Thickness(-4, 0, 0, 0);
        this.Content = this.Diagram;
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
    /// Always empty, because the diagram tab contributes no pending SQL.
    /// </summary>
    public List<string> PendingChangeQueries()
    {
        return new List<string>();
    }

    public void CloseContent()
    {
        Diagram.Close();
    }

    public void Shutdown()
    {
        Diagram.Close();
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
        Diagram.ReloadTheme();
    }

    public void UpdateHeader()
    {
        if (Diagram.DatabaseSv == null)
        {
            return;
        }

        // Spaces become non-breaking spaces, so the header never wraps between words.
        if (ShouldShowConnectionName)
        {
            this.Header = (Conn.Name + " : " + Diagram.DatabaseSv.DatabaseName).Replace(' ', '\u00A0');
        }
        else
        {
            this.Header = (Diagram.DatabaseSv.DatabaseName ?? "").Replace(' ', '\u00A0');
        }
        // Until the driver is loaded, the tooltip shows a loading text instead of the version,
        // connection name and database name.
        if (Diagram.DatabaseSv.database == null)
        {
            this.Description = Localizer.Localized("Loading_dots");
        }
        else
        {
            this.Description = string.Format(Localizer.Localized("Tooltip_workspace_tab_header"), Diagram.DatabaseSv.database.Version, Conn.Name, Diagram.DatabaseSv.DatabaseName);
        }
        OnPropertyChanged("Description");
    }
}
