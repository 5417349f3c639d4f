/*
 * A fixed-height canvas card whose controller selects a connection and database, and which
 * provides a database service to cards linked from it. When the controller reports a provider
 * service change, the card raises its own event and has each outgoing linked MetricsObjectView
 * re-resolve its service. Removal shuts down the provider service. Saved data always has height
 * 110, event type "none" and refresh rate 3, whatever was loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Metrics.Chart;
using MelsaVel.Source.Windows.Metrics.Models;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics.ConnectionComponent;

public class MetricsConnectionObjectView : MetricsObjectView
{
    /// <summary>
    /// Applied to the content's minimum and maximum height and to the card lock; GetObjectData
    /// writes the same 110 as the saved height.
    /// </summary>
    private const double FixedHeight = 110.0;
    private bool ShouldShowEditorOnLoad;

    internal event EventHandler ProviderDatabaseServiceChanged;

    public MetricsConnectionObjectView(DatabaseService databaseSv, MetricsObject metricsObject, bool showEditor) : base(databaseSv, metricsObject)
    {
        SetResourceReference(StyleProperty, typeof(FlowCanvasItem));
        ShouldShowEditorOnLoad = showEditor;

        var content = new MetricsConnectionController(Setting, metricsObject);
        content.ProviderDatabaseServiceChanged += ConnectionProviderDatabaseServiceChanged;
        content.MinHeight = FixedHeight;
        content.MaxHeight = FixedHeight;
        SetContent(content);
        LockCardHeight(FixedHeight);
        IsConnectorEnabled = true;
        // Vertical resize handles are disabled once the card loads, so the fixed height cannot be
        // dragged away.
        Loaded += DisableVerticalResizeHandlesForFixedHeight;

        content.Loaded += delegate
        {
            if (ShouldShowEditorOnLoad)
            {
                ShouldShowEditorOnLoad = false;
                content.ShowEditing();
            }
        };

        content.EditPopup.Opened += delegate
        {
            Setting.IsEditing = true;
        };

        content.EditPopup.Closed += delegate
        {
            Setting.IsEditing = false;
        };

        content.EditPopup.Closed += delegate
        {
            var canvas = GetCanvas();
            canvas?.Deselect(this);
        };
    }

    private void ConnectionProviderDatabaseServiceChanged(object sender, EventArgs e)
    {
        ProviderDatabaseServiceChanged?.Invoke(this, EventArgs.Empty);

        // Only outgoing related objects that are MetricsObjectView instances are asked to
        // re-resolve their database service.
        foreach (var item in GetRelationObjectsOut())
        {
            if (item is MetricsObjectView objectView)
            {
                objectView.RefreshResolvedDatabaseService();
            }
        }
    }

    internal bool TryGetProviderDatabaseService(out DatabaseService databaseSv, out string message)
    {
        if (Content is MetricsConnectionController controller)
        {
            return controller.TryGetProviderDatabaseService(out databaseSv, out message);
        }

        databaseSv = null;
        message = "Connection card is not ready.";
        return false;
    }

    internal void ShutdownProviderDatabaseService()
    {
        if (Content is MetricsConnectionController controller)
        {
            controller.ShutdownProviderDatabaseServiceFromOwner();
        }
    }

    internal override void PrepareForRemoval()
    {
        ShutdownProviderDatabaseService();
    }

    public override void SetObjectData(Dictionary<string, object> data)
    {
        base.SetObjectData(data);
        LockCardHeight(FixedHeight);
        // Forced to None regardless of the loaded data.
        Setting.EventType = MetricsEventType.None;

        if (Content is not MetricsConnectionController controller || data.Count == 0)
        {
            return;
        }

        string connectionId = data.TryGetValue("connection_id", out var value) ? value?.ToString() ?? "" : "";
        // "database" wins over "database_name" whenever it is present, even if its value is null,
        // which gives "".
        string database = ReadString(data, "database", "database_name");
        controller.SetData(connectionId, database);
    }

    public override Dictionary<string, object> GetObjectData()
    {
        var data = base.GetObjectData();
        if (data.TryGetValue("position", out var positionValue) &&
            positionValue is Dictionary<string, object> position)
        {
            // Overwrites any stored height, so saved layouts keep the fixed card height.
            position["h"] = 110;
        }

        if (Content is MetricsConnectionController controller)
        {
            data.Add("type", "connection");
            // Falls back to "Connection" when no connection is selected.
            data.Add("label", controller.SelectedConnection?.Name ?? "Connection");
            data.Add("connection_id", controller.SelectedConnectionID);
            data.Add("database", controller.SelectedDatabaseName);
            data.Add("schema", controller.SelectedSchemaName);
            data.Add("event_type", "none");
            data.Add("refresh_rate", 3);
        }

        return data;
    }

    private static string ReadString(Dictionary<string, object> data, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (data.TryGetValue(key, out var value))
            {
                return value?.ToString() ?? "";
            }
        }

        return "";
    }
}
