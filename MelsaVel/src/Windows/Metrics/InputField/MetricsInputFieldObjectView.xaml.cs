/*
 * Canvas item that wraps a MetricsInputFieldController and shares its own Setting with it. It
 * restores and saves the field's label, name, value and submit type through object-data
 * dictionaries, and exposes the field's text as a "$name" variable. Opening and closing the editor
 * popup toggles Setting.IsEditing, and closing it also deselects the item. In Event submit mode,
 * variable refreshes from the canvas trigger a submission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;

namespace MelsaVel.Source.Windows.Metrics.InputField
{
    public class MetricsInputFieldObjectView : MetricsObjectView
    {
        /// <summary>
        /// A one-shot flag: the editor opens on the first Loaded event only, then the flag is
        /// cleared.
        /// </summary>
        private bool ShouldShowEditorOnLoad;
        public MetricsInputFieldObjectView(Service.DatabaseService databaseSv, MetricsObject metricsObject, bool showEditor) : base(databaseSv, metricsObject)
        {
            this.SetResourceReference(StyleProperty, typeof(RalraRa.FlowCanvasItem));
            ShouldShowEditorOnLoad = showEditor;

            var content = new MetricsInputFieldController(databaseSv, Setting, metricsObject);
            SetContent(content);

            IsConnectorEnabled = true;

            content.Loaded += (o, e) =>
            {
                if (ShouldShowEditorOnLoad)
                {
                    ShouldShowEditorOnLoad = false;
                    content.ShowEditing();
                }
            };

            content.EditPopup.Opened += (o, e) =>
            {
                Setting.IsEditing = true;
            };
            content.EditPopup.Closed += (o, e) =>
            {
                Setting.IsEditing = false;
            };

            // A second Closed handler, so deselection runs after IsEditing has already been
            // cleared.
            content.EditPopup.Closed += (o, e) =>
            {
                RalraRa.FlowCanvas? canvas = GetCanvas();
                if (canvas != null)
                {
                    canvas.Deselect(this);
                }
            };
        }

        public override void SetObjectData(Dictionary<string, object> data)
        {
            base.SetObjectData(data);
            // Only a long value is decoded; a missing key or any other type, including an int 2,
            // results in EndEditing.
            if (data.ContainsKey("submit_type"))
            {
                object obj = data["submit_type"];
                if (obj is long v)
                {
                    Setting.SubmitType = v.ToMetricsSubmitType();
                }
                else
                {
                    Setting.SubmitType = MetricsSubmitType.EndEditing;
                }
            }
            else
            {
                Setting.SubmitType = MetricsSubmitType.EndEditing;
            }

            if (Setting.SubmitType == MetricsSubmitType.Event)
            {
                Setting.EventType = MetricsEventType.Event;
            }
            else
            {
                Setting.EventType = MetricsEventType.None;
            }


            // An empty dictionary leaves the text boxes untouched. A non-string value under
            // "label", "name" or "value" makes the cast throw.
            if (Content == null || Content is not MetricsInputFieldController v2 || data.Count == 0)
            {
                return;
            }
            v2.LabelTb.Text = data.ContainsKey("label") ? (string)data["label"] : "";
            v2.NameTb.Text = data.ContainsKey("name") ? (string)data["name"] : "";
            v2.InputValue.Text = data.ContainsKey("value") ? (string)data["value"] : "";
            // The selection is deferred until the combo box has loaded its items. The handler
            // removes itself, so each subscription runs once.
            v2.SubmitCbb.Loaded += EventComboboxLoaded;
        }

        void EventComboboxLoaded(object sender, RoutedEventArgs e)
        {
            if (Content is not MetricsInputFieldController v)
            {
                return;
            }
            v.SubmitCbb.Loaded -= EventComboboxLoaded;
            // Selects the item whose tag equals the submit code, for example "1" for EndEditing.
            v.SubmitCbb.SelectDataContext(Setting.SubmitType.ToInt().ToString());
        }

        public override Dictionary<string, object> GetObjectData()
        {
            // Add throws ArgumentException if the base dictionary already holds any of these keys.
            Dictionary<string, object> dict = base.GetObjectData();
            if (Content is MetricsInputFieldController v)
            {
                dict.Add("type", "input_field");
                dict.Add("label", v.LabelTb.Text);
                dict.Add("name", v.NameTb.Text);
                dict.Add("submit_type", Setting.SubmitType.ToInt());
                dict.Add("value", v.InputValue.Text);
            }

            return dict;
        }

        /// <summary>
        /// A null value keeps the current text, but the event is sent either way.
        /// </summary>
        internal void Submit(string value)
        {
            if (Content is MetricsInputFieldController view)
            {
                if (value != null)
                {
                    view.InputValue.Text = value;
                }
            }
            SendEvent();
        }

        /// <summary>
        /// Refreshes are ignored unless the submit mode is Event. Dispatcher.Invoke blocks until
        /// the UI thread has read the controls and sent the event.
        /// </summary>
        internal override void RefreshEventAsync(Dictionary<string, object> variables)
        {
            if (Setting.SubmitType != MetricsSubmitType.Event)
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                Dictionary<string, object> vars = GetVariables();
                SendEvent(ForwardedVariables(variables, vars));
            });
        }

        internal override Dictionary<string, object> GetVariables()
        {

            if (Content is not MetricsInputFieldController v)
            {
                return base.GetVariables();
            }
            // The key is "$" plus the trimmed name, so " age " gives "$age". An empty name gives
            // just "$", and "$input" is used only when the name box or its text is null.
            string key = "$" + (v.NameTb?.Text?.Trim() ?? "input");
            return new Dictionary<string, object> { { key, v.InputValue?.Text ?? "" } };
        }

        internal Dictionary<string, object> VariablesFor(string? value)
        {
            Dictionary<string, object> dict = GetVariables();
            if (value == null)
            {
                return dict;
            }
            // Keeps every key but replaces each value with the given one; for example,
            // {"$age":"3"} with "5" gives {"$age":"5"}.
            return dict.Keys.ToDictionary<string, string, object>((key) => { return key; }, (key) => { return value; });
        }
    }
}
