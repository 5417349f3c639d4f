/*
 * Wraps a MetricsButtonController as a connectable flow canvas item and ties its edit popup to the
 * shared Setting and to canvas selection. SetObjectData and GetObjectData save and restore the
 * label, along with a fixed type, event type and refresh rate. GetVariables gathers this object's
 * variables and merges in those of upstream connected objects, while incoming events are ignored.
 */
using System.Collections.Generic;
using System.Windows;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Metrics.Models;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics.ButtonComponent;

public class MetricsButtonObjectView: MetricsObjectView {
	/// <summary>
	/// This is a one-shot flag cleared on the first load, so later Loaded events do not reopen the
	/// editor.
	/// </summary>
	bool ShouldShowEditorOnLoad;
	bool IsCollectingVariables;
	
    public MetricsButtonObjectView(DatabaseService databaseSv, MetricsObject metricsObject, bool showEditor) : base(databaseSv, metricsObject) {
	    SetResourceReference(StyleProperty, typeof(FlowCanvasItem));
	    ShouldShowEditorOnLoad = showEditor;
	    
	    // The controller shares this Setting, so the IsEditing value toggled below is the one
	    // ActionClicked reads.
	    var controller = new MetricsButtonController(Setting, metricsObject);
	    SetContent(controller);
	    IsConnectorEnabled = true;
	    controller.Loaded += (o, e) => {
		    if (ShouldShowEditorOnLoad) {
			    ShouldShowEditorOnLoad = false;
			    controller.ShowEditing();
		    }
	    };
	    controller.EditPopup.Opened += (o, e) => {
		    Setting.IsEditing = true;
	    };
	    controller.EditPopup.Closed += (o, e) => {
		    Setting.IsEditing = false;
	    };
	    // Closing the popup, whether through OK or delete, also deselects this item on the canvas
	    // when one is found.
	    controller.EditPopup.Closed += (o, e) => {
		    GetCanvas()?.Deselect(this);
	    };
    }

	public override void SetObjectData(Dictionary<string, object> data) {
		base.SetObjectData(data);
		// The event type is reset to None whatever the stored data says.
		Setting.EventType = MetricsEventType.None;
		// An empty dictionary leaves the current label untouched.
		if (Content is not MetricsButtonController controller || data.Count == 0) return;
		// A missing key or a null value yields "Button". Setting Text raises LabelChanged, which
		// updates the caption and MObject.Label.
		controller.LabelTb.Text = data.ContainsKey("label") ? data["label"]?.ToString() ?? "Button" : "Button";
	}

	public override Dictionary<string, object> GetObjectData() {
		var data = base.GetObjectData();
		if (Content is MetricsButtonController controller) {
			data.Add("type", "button");
			data.Add("label", string.IsNullOrWhiteSpace(controller.LabelTb.Text) ? "Button" : controller.LabelTb.Text);
			data.Add("event_type", "none");
			data.Add("refresh_rate", 3);
		}
		return data;
	}
	
	internal override void OnEvent(Dictionary<string, object> variables) {
	}

	internal override Dictionary<string, object> GetVariables() {
        // Guard against re-entrant recursion: connection cycles (A←B, B←A) would
        // otherwise loop back here. Nested calls return an empty result.
        if (IsCollectingVariables) return new Dictionary<string, object>();

        // Start from our own variables, then merge in those of every object
        // connected upstream to a sink connector; upstream values win.
        IsCollectingVariables = true;
        try {
        // Upstream values overwrite ours on the same key. For example, own {x:1} and upstream
        // {x:2} give x=2; among several sources, the one visited last wins.
        var result = base.GetVariables();
        var seen = new HashSet<MetricsObjectView>();
        foreach (var sink in SinkConnectors) {
            foreach (Connection conn in sink.Connections) {
                // Connections without a MetricsObjectView source, or that loop back to this
                // object, are skipped.
                if (conn.Source?.ParentDesignerItem is not MetricsObjectView source || source == this) continue;
                // Each upstream object is queried once, even when it feeds several sink
                // connectors.
                if (!seen.Add(source)) continue;
                var sourceVars = source.GetVariables();
                foreach (var pair in sourceVars) {
                    result[pair.Key] = pair.Value;
                }
            }
        }
        return result;
        } finally {
            // The flag is cleared in finally, so an exception cannot leave later calls stuck
            // returning empty results.
            IsCollectingVariables = false;
        }
    }
}
