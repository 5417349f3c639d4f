/*
 * Shows a dropdown metric on the board canvas. It wraps a MetricsDropdownController, saves and
 * restores its settings as a dictionary, and fills the dropdown's options from a SQL query run on
 * the database service's queue. SetObjectData restores state and hooks Loaded handlers; when the
 * controller loads, ObjectControllerOnLoaded either calls TickTack or marks data as loaded. A
 * refresh runs BeforeRefresh on the UI thread, which clears old results and copies the editor text
 * into Setting.Query, then RefreshAsync or RefreshEventAsync on a worker, which enqueue the query;
 * AppendData brings the result back to the UI thread. Setting.IsRefreshing, TickTackCounter and
 * ResponseUUID are shared across these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics.Dropdown
{
    public class MetricsDropdownObjectView : MetricsObjectView
    {
        /// <summary>
        /// AppendData stages incoming rows here, then copies them out and clears the list before
        /// dispatching, so each call hands over everything gathered so far.
        /// </summary>
        private readonly List<RowInterface> BufferRows = new List<RowInterface>();
        /// <summary>
        /// Taken from the constructor's showEditor flag and cleared the first time the frame loads,
        /// so the editor opens at most once.
        /// </summary>
        private bool ShouldShowEditorOnLoad { get; set; }
        /// <summary>
        /// Set when the title button starts a query instead of opening its popup;
        /// CheckAndShowSubPopupsIfNeeded opens the popup once data arrives and resets the flag.
        /// </summary>
        private bool WillShowYAxisPopup { get; set; }
        /// <summary>
        /// Set when the value button starts a query instead of opening its popup;
        /// CheckAndShowSubPopupsIfNeeded opens the popup once data arrives and resets the flag.
        /// </summary>
        private bool WillShowXAxisPopup { get; set; }
        /// <summary>
        /// Builds the controller, makes it the content and wires its events; the editor popup's
        /// Opened and Closed handlers toggle Setting.IsEditing, which OnEvent checks to skip event
        /// refreshes while editing.
        /// </summary>
        public MetricsDropdownObjectView(DatabaseService databaseSv, MetricsObject metricsObject, bool showEditor) : base(databaseSv, metricsObject)
        {
            SetResourceReference(StyleProperty, typeof(FlowCanvasItem));
            ShouldShowEditorOnLoad = showEditor;
            
            var frame = new MetricsDropdownController(databaseSv, Setting, metricsObject);
            SetContent(frame);
            IsConnectorEnabled = true;

            frame.Loaded += (sender, args) =>
            {
                if (ShouldShowEditorOnLoad)
                {
                    ShouldShowEditorOnLoad = false;
                    frame.ShowEditing();
                }
            };

            frame.UpdateMessage += UpdateMessage;
            frame.TitleBtn.Click += YAxisBtnClicked;
            frame.ValueBtn.Click += XAxisBtnClicked;
            
            frame.EditPopup.Opened += (_, _) =>
            {
                Setting.IsEditing = true;
            };
            
            frame.EditPopup.Closed += (_, _) =>
            {
                Setting.IsEditing = false;
            };
            
            // This second Closed handler runs after the one that clears IsEditing, because
            // handlers fire in subscription order; for tick-driven items it resets the counter to
            // RefreshRate and calls TickTack after editing ends.
            frame.EditPopup.Closed += (o, args) =>
            {
                var canvas = GetCanvas();
                canvas?.Deselect(this);
                
                if (Setting.EventType != MetricsEventType.Tick)
                {
                    return;
                }
                
                Setting.TickTackCounter = Setting.RefreshRate;
                TickTack();
            };
        }
        
        internal override bool IsDatabaseConsumer => true;

        /// <summary>
        /// Forwards the new service to the controller as well, so the view and its controller use
        /// the same one.
        /// </summary>
        protected override void ApplyDatabaseService(DatabaseService databaseSv)
        {
            base.ApplyDatabaseService(databaseSv);
            if (Content is MetricsDropdownController dropdownController)
            {
                dropdownController.UpdateDatabaseService(databaseSv);
            }
        }
        
        /// <summary>
        /// Opens the title-column popup unless the item is tick-driven and the editor text differs
        /// from the last run query, or no columns exist yet. In that case it starts a background
        /// refresh and defers the popup until CheckAndShowSubPopupsIfNeeded runs. Example: editor
        /// text "select a,b from t" with an empty Setting.Query makes querychanged true, so a
        /// refresh starts and the popup waits for columns a and b.
        /// </summary>
        private void YAxisBtnClicked(object sender, EventArgs e)
        {
            if (Content is not MetricsDropdownController dropdownController)
            {
                return;
            }
            var query = dropdownController.EditorController.QueryEditor.Text;
            var hasQuery = !string.IsNullOrWhiteSpace(query);
            // Empty ResColumns counts as changed, so a query that has produced no columns yet is
            // run again.
            var querychanged = Setting.Query != query || dropdownController.ResColumns.Count == 0;
            var showpop = true;
            if (hasQuery && querychanged)
            {
                if (Setting.EventType == MetricsEventType.Tick)
                {
                    WillShowYAxisPopup = true;
                    // When refreshing is stopped or already running, the flag stays set and
                    // nothing is shown now; the popup opens only when a later load calls
                    // CheckAndShowSubPopupsIfNeeded.
                    if (Setting.StopRefresh || IsBoardStopRefresh)
                    {
                        return;
                    }
                    if (Setting.IsRefreshing)
                    {
                        return;
                    }
                    UpdateStatus(Localizer.Localized("Loading_dots"));
                    BeforeRefresh();
                    // IsRefreshing is set on the UI thread before the worker starts, so a second
                    // click returns at the check above.
                    Setting.IsRefreshing = true;
                    Task.Run(() =>
                    {
                        RefreshAsync();
                    });
                    showpop = false;
                }
            }
            if (showpop) { dropdownController.ShowYAxisPopup(); }
        }
        
        /// <summary>
        /// Same flow as YAxisBtnClicked, but for the value-column popup and its WillShowXAxisPopup
        /// flag.
        /// </summary>
        private void XAxisBtnClicked(object sender, EventArgs e)
        {
            if (Content is not MetricsDropdownController dropdownController)
            {
                return;
            }
            var query = dropdownController.EditorController.QueryEditor.Text;
            var hasQuery = !string.IsNullOrWhiteSpace(query);
            var querychanged = Setting.Query != query || dropdownController.ResColumns.Count == 0;
            var showpop = true;
            if (hasQuery && querychanged)
            {
                if (Setting.EventType == MetricsEventType.Tick)
                {
                    WillShowXAxisPopup = true;
                    if (Setting.StopRefresh || IsBoardStopRefresh)
                    {
                        return;
                    }
                    if (Setting.IsRefreshing)
                    {
                        return;
                    }
                    UpdateStatus(Localizer.Localized("Loading_dots"));
                    BeforeRefresh();
                    Setting.IsRefreshing = true;
                    Task.Run(() =>
                    {
                        RefreshAsync();
                    });
                    showpop = false;
                }
            }
            if (showpop) { dropdownController.ShowValuePopup(); }
        }

        /// <summary>
        /// Restores state from a saved dictionary, reading the keys GetObjectData writes. A missing
        /// or unparsable refresh_rate falls back to 3 and submit_type to EndEditing. These Setting
        /// values are applied even when the content is not a dropdown controller or data is empty;
        /// the controller fields are filled only otherwise.
        /// </summary>
        public override void SetObjectData(Dictionary<string, object> data)
        {
            base.SetObjectData(data);

            if (data.TryGetValue("refresh_rate", out var dataRefreshRate) && 
                int.TryParse(dataRefreshRate.ToString(), out var refreshRate))
            {
                Setting.RefreshRate = refreshRate;
            }
            else
            {
                Setting.RefreshRate = 3;
            }

            var eventType = data.TryGetValue("event_type", out var dataEventType) ? dataEventType?.ToString() : null;
            // The event type is derived using the refresh rate, so refresh_rate must be parsed
            // first.
            Setting.EventType = eventType.ToMetricsEventType(Setting.RefreshRate);
            if (data.TryGetValue("submit_type", out var dataSubmitType) && int.TryParse(dataSubmitType?.ToString() ?? "", out var submitType))
            {
                Setting.SubmitType = submitType.ToMetricsSubmitType();
            }
            else
            {
                Setting.SubmitType = MetricsSubmitType.EndEditing;
            }
            
            if (Content == null ||
                Content is not MetricsDropdownController modalController || 
                data.Count == 0)
            {
                return;
            }

            // When present, label, name and query must hold strings, since they are cast directly;
            // the key checks only cover absence.
            var query = data.ContainsKey("query") ? (string)data["query"] : "";
            modalController.LabelTb.Text = data.ContainsKey("label") ? (string)data["label"] : "";
            modalController.NameTb.Text = data.ContainsKey("name") ? (string)data["name"] : "";
            modalController.EditorController.QueryEditor.Text = query;
            // Combobox selection waits for each combobox's Loaded event, and each handler
            // unsubscribes itself so it runs once.
            modalController.EventTypeCbb.Loaded += EventTypeLoaded;
            modalController.SubmitCbb.Loaded += EventComboboxLoaded;
                
            if (data.TryGetValue("value", out var dataValue) && int.TryParse(dataValue?.ToString() ?? "", out var value))
            {
                modalController.LastSelectedValue = value;
            }
            else
            {
                modalController.LastSelectedValue = -1;
            }
            
            // Saved options replace the controller's Values. Entries that are not dictionaries are
            // skipped, and each kept entry must have both title and value keys, because they are
            // read by indexer. ReloadData runs once after the list is rebuilt.
            if (data.ContainsKey("options") && 
                data["options"] is List<object> options)
            {
                modalController.Values.Clear();
                foreach (var option in options)
                {
                    if (option is not Dictionary<string, object> optionDictionary)
                    {
                        continue;
                    }
                    var title = optionDictionary["title"]?.ToString() ?? "";
                    var value2 = optionDictionary["value"]?.ToString() ?? "";
                    var dropdownValue = new MetricsDropdownController.DropdownValue(title, value2);
                    modalController.Values.Add(dropdownValue);
                }
                modalController.ReloadData();
            }
            
            // title_key and value_key keep the controller's current keys when they are absent or
            // null.
            if (data.ContainsKey("title_key"))
            {
                if (data["title_key"]?.ToString() is {} titleKey)
                {
                    modalController.TitleKey = titleKey;
                }
            }
            
            if (data.ContainsKey("value_key"))
            {
                if (data["value_key"]?.ToString() is {} valueKey)
                {
                    modalController.ValueKey = valueKey;
                }
            }

            // Only a non-blank query defers work to the controller's Loaded event.
            if (!string.IsNullOrWhiteSpace(query))
            {
                modalController.Loaded += ObjectControllerOnLoaded;
            }
        }
        
        /// <summary>
        /// Runs when the controller loads after SetObjectData. With no columns and no rows, a blank
        /// editor just marks data loaded; otherwise TickTack is called with the counter at
        /// RefreshRate. If results already exist, refresh state is reset, status is set to OK and
        /// any deferred popup is shown.
        /// </summary>
        private void ObjectControllerOnLoaded(object sender, EventArgs e)
        {
            if (Content is not MetricsDropdownController dropdownController)
            {
                return;
            }

            Setting.TickTackCounter = Setting.RefreshRate;
            if (dropdownController.ResColumns.Count == 0 && dropdownController.ResRows.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(dropdownController.EditorController.QueryEditor.Text))
                {
                    dropdownController.DataLoaded();
                }
                else
                {
                    TickTack();
                }
            }
            else
            {
                dropdownController.DataLoaded();
                Setting.TickTackCounter = 0;
                Setting.IsRefreshing = false;
                UpdateStatus("OK");
                CheckAndShowSubPopupsIfNeeded();
            }
        }
        
        /// <summary>
        /// Maps the event type to a combobox data context: Event selects "-1", None selects "-2",
        /// and any other type selects the refresh rate as text, so a rate of 5 selects "5".
        /// </summary>
        private void EventTypeLoaded(object sender, EventArgs e)
        {
            if (Content is not MetricsDropdownController metricsDropdownController) return;
            
            metricsDropdownController.EventTypeCbb.Loaded -= EventTypeLoaded;
            switch (Setting.EventType)
            {
                case MetricsEventType.Event:
                    metricsDropdownController.EventTypeCbb.SelectDataContext("-1");
                    break;
                case MetricsEventType.None:
                    metricsDropdownController.EventTypeCbb.SelectDataContext("-2");
                    break;
                default:
                    metricsDropdownController.EventTypeCbb.SelectDataContext(Setting.RefreshRate.ToString());
                    break;
            }
        }
        
        /// <summary>
        /// Selects the submit entry that matches the numeric form of SubmitType.
        /// </summary>
        private void EventComboboxLoaded(object sender, EventArgs e)
        {
            if (Content is not MetricsDropdownController metricsDropdownController) return;
            
            metricsDropdownController.SubmitCbb.Loaded -= EventComboboxLoaded;
            metricsDropdownController.SubmitCbb.SelectDataContext(Setting.SubmitType.ToInt().ToString());
        }

        /// <summary>
        /// Writes the controller state under the keys SetObjectData reads, with value holding the
        /// selected item index. When the content is not a dropdown controller, only the base data
        /// is returned. Dictionary.Add throws if the base has already added any of these keys.
        /// </summary>
        public override Dictionary<string, object> GetObjectData()
        {
            var data = base.GetObjectData();
            
            if (Content is MetricsDropdownController metricsDropdownController)
            {
                data.Add("type", "dropdown");
                data.Add("label", metricsDropdownController.LabelTb.Text);
                data.Add("name", metricsDropdownController.NameTb.Text);
                data.Add("value", metricsDropdownController.GetItemIndex());
                data.Add("refresh_rate", Setting.RefreshRate);
                data.Add("event_type", Setting.EventType.ToMetricsEventString());
                data.Add("submit_type", Setting.SubmitType.ToInt());
                data.Add("options", metricsDropdownController.GetOptions());
                data.Add("query", metricsDropdownController.EditorController.QueryEditor.Text);
                data.Add("title_key", metricsDropdownController.TitleKey);
                data.Add("value_key", metricsDropdownController.ValueKey);
            }
            
            return data;
        }

        /// <summary>
        /// Receives a query result on the queue's thread; res may be null. Rows move into a local
        /// list before dispatch, so BufferRows is empty again before UI work starts.
        /// </summary>
        public override void AppendData(QueryResultInterface res)
        {
            if (res != null) BufferRows.AddRange(res.Rows);
            var rows = new List<RowInterface>();
            rows.AddRange(BufferRows);
            BufferRows.Clear();
            
            // Dispatcher.Invoke blocks the queue worker until the UI thread has applied the
            // result.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (rows.Count > 0)
                {
                    RowUpdate.RestoreUpdateToRows(rows);
                }
                if (Content is not MetricsDropdownController metricsDropdownController) return;
                
                UpdateMessage(res?.Message ?? "", true);
                // A null result or a non-zero Status is reported as Error. Either way the refresh
                // state is reset, so the axis buttons' IsRefreshing check lets a later run start.
                if (res == null || res.Status != 0)
                {
                    Setting.TickTackCounter = 0;
                    Setting.IsRefreshing = false;
                    UpdateStatus("Error");
                }
                else
                {
                    Setting.TickTackCounter = 0;
                    Setting.IsRefreshing = false;   
                    UpdateStatus("OK");
                }
                
                // Columns are replaced but rows are appended; ResRows is cleared only in
                // BeforeRefresh.
                metricsDropdownController.ResColumns.Clear();
                metricsDropdownController.ResColumns.AddRange(res?.Columns ?? new List<ColumnInterface>());
                metricsDropdownController.ResRows.AddRange(rows);
                metricsDropdownController.BuildTitleColumnSource();
                metricsDropdownController.BuildValueColumnSource();
                RowUpdate.LoadMetaForCache();
                metricsDropdownController.DataLoaded();
                // Popups deferred by the axis buttons open here, after the new column sources are
                // built.
                CheckAndShowSubPopupsIfNeeded();
            }));
        }

        internal override bool ShouldRefresh()
        {
            return true;
        }
        
        /// <summary>
        /// Resolves the database service, stores the editor text as Setting.Query, and clears old
        /// rows, columns and the row-update cache. RefreshAsync and RefreshEventAsync read
        /// Setting.Query, so this must run before them.
        /// </summary>
        internal override void BeforeRefresh()
        {
            RefreshResolvedDatabaseService();
            if (Content is not MetricsDropdownController metricsDropdownController) return;

            Setting.Query = metricsDropdownController.EditorController.QueryEditor.Text;
            metricsDropdownController.ResRows.Clear();
            metricsDropdownController.ResColumns.Clear();
            RowUpdate.ClearCache();
            
            if (string.IsNullOrWhiteSpace(Setting.Query))
            {
                UpdateMessage(Localizer.Localized("NO_DATA"), true);
            }
            else
            {
                UpdateStatus(Localizer.Localized("Loading_dots"));
            }
        }

        /// <summary>
        /// ShowStatus and the UpdateMessage override below have empty bodies, so message calls
        /// routed through them, including the controller's UpdateMessage event, show nothing in
        /// this view.
        /// </summary>
        internal override void ShowStatus(string status)
        {
        }

        internal override void UpdateMessage(string message, bool ignoreEditing = false)
        {
        }

        /// <summary>
        /// A blank query finishes at once on the UI thread. Otherwise a new uppercase GUID is
        /// stored in ResponseUUID and captured. The queued job drops its result if a later refresh
        /// has replaced ResponseUUID in the meantime, so only the newest request reaches
        /// AppendData.
        /// </summary>
        internal override void RefreshAsync()
        {
            if (string.IsNullOrWhiteSpace(Setting.Query))
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                Dispatcher.Invoke(() =>
                {
                    UpdateStatus("");
                    CheckAndShowSubPopupsIfNeeded();
                    if (Content is not MetricsDropdownController dropdownController)
                    {
                        return;
                    }
                    dropdownController.DataLoaded();
                });
            }
            else
            {
                string responseUUID = Guid.NewGuid().ToString().ToUpper();
                ResponseUUID = responseUUID;
                // Without an active database service, the refresh is failed through the base
                // helper and nothing is enqueued.
                if (!TryGetActiveDatabaseService(out var databaseSv, out string failureMessage) || databaseSv == null)
                {
                    FailRefreshForDatabaseService(failureMessage);
                    return;
                }
                databaseSv.Queue.Enqueue(() =>
                {
                    var res = databaseSv.ExecuteQuery(new QueryParams(Setting.Query, QueryType.Data));
                    if (responseUUID != ResponseUUID) return;
                    AppendData(res);
                });
            }
        }
        
        /// <summary>
        /// Only Event-type items run here; the query's $-prefixed variables are filled from the
        /// event's dictionary before it is enqueued.
        /// </summary>
        internal override void RefreshEventAsync(Dictionary<string, object> variables)
        {
            if (Setting.EventType != MetricsEventType.Event) return;
            Dispatcher.Invoke(() =>
            {
                if (!TryGetActiveDatabaseService(out var databaseSv, out string failureMessage) || databaseSv == null)
                {
                    UpdateStatus("Error");
                    return;
                }
                
                if (string.IsNullOrWhiteSpace(Setting.Query))
                {
                    UpdateStatus("OK");
                    return;
                }

                var query = Setting.Query;
                var tokenizer = new MelsaVel.Source.Tokenizers.QueryParamsTokenizer(query, true);
                // Variables are replaced from last to first, so each replacement leaves the Start
                // offsets of earlier ones intact. Example: in "a=$x and b=$y" with $y set to 7,
                // replacing $y first keeps $x's offset valid. Names not in the dictionary, or null
                // values, become empty strings.
                var params2 = tokenizer.GetVariables("\\$[\\w.]+");
                if (params2.Count > 0)
                {
                    for (int i = params2.Count - 1; i >= 0; i--)
                    {
                        SQLVariable sqlVariable = params2[i];
                        sqlVariable.Value = variables.ContainsKey(sqlVariable.Name) ? (variables[sqlVariable.Name]?.ToString() ?? "") : "";
                        query = StringUtils.Replace(query, sqlVariable.Start, sqlVariable.Length, sqlVariable.Value);
                    }
                }

                // A query that is blank after substitution is not run, and the status is left
                // unchanged.
                if (string.IsNullOrWhiteSpace(query))
                {
                    return;
                }
                
                string responseUUID = Guid.NewGuid().ToString().ToUpper();
                ResponseUUID = responseUUID;
                databaseSv.Queue.Enqueue(() =>
                {
                    var res = databaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data));
                    if (responseUUID != ResponseUUID) return;
                    AppendData(res);
                });
            });
        }
        
        /// <summary>
        /// Reacts to an event from another item. Event-type items skip the refresh while the editor
        /// is open; otherwise BeforeRefresh runs on the UI thread and RefreshEventAsync runs on a
        /// worker.
        /// </summary>
        internal override void OnEvent(Dictionary<string, object> variables)
        {
            if (Setting.EventType == MetricsEventType.Event)
            {
                if (Setting.IsEditing)
                {
                    return;
                }
                UpdateStatus(Localizer.Localized("Loading_dots"));
                BeforeRefresh();
                Setting.IsRefreshing = true;
                Task.Run(() =>
                {
                    RefreshEventAsync(variables);
                    Setting.TickTackCounter = 0;
                    Setting.IsRefreshing = false;
                });
            }
            
            // Items that submit on events also pass the event on: at background priority, and only
            // while loaded, the incoming variables are combined with this dropdown's own through
            // ForwardedVariables and sent.
            if (Setting.SubmitType == MetricsSubmitType.Event)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (!IsLoaded) return;
                    var newVariables = GetVariables();
                    SendEvent(ForwardedVariables(variables, newVariables));
                }));
            }
        }

        /// <summary>
        /// Item values in list order, or an empty list when the content is not a dropdown
        /// controller.
        /// </summary>
        internal List<string> OptionValues
        {
            get
            {
                if (Content is not MetricsDropdownController dropdownController)
                {
                    return new List<string>();
                }

                return dropdownController.Items.Select(item => item.Value).ToList();
            }
        }

        /// <summary>
        /// Selects the item matching value and sends the event; a null value sends with the current
        /// selection. Returns false when the content is not a dropdown controller or no item
        /// matches.
        /// </summary>
        internal bool Submit(string? value)
        {
            if (Content is not MetricsDropdownController dropdownController)
            {
                return false;
            }

            if (value != null && !dropdownController.SelectItem(value))
            {
                return false;
            }

            SendEvent();
            return true;
        }

        internal override Dictionary<string, object> GetVariables()
        {
            if (Content is not MetricsDropdownController dropdownController)
            {
                return base.GetVariables();
            }

            // The name is the trimmed Name text with a $ prefix, so "city" gives "$city". "$input"
            // is used only when NameTb or its Text is null, so a blank name gives "$".
            string name = dropdownController.NameTb?.Text?.Trim() is { } trimmedName
                ? $"${trimmedName}"
                : "$input";

            return new Dictionary<string, object>
            {
                [name] = dropdownController.GetItemValue(),
            };
        }

        /// <summary>
        /// Builds the variables this dropdown would send if value were chosen, without changing the
        /// selection. A match on item Value wins over a match on Title, and no match gives null.
        /// Every key from GetVariables is mapped to the matched option's Value.
        /// </summary>
        internal Dictionary<string, object>? VariablesFor(string value)
        {
            var variables = GetVariables();
            if (value == null)
            {
                return variables;
            }
            if (Content is not MetricsDropdownController dropdownController)
            {
                return null;
            }

            var option = dropdownController.Items.FirstOrDefault(item => item.Value == value)
                ?? dropdownController.Items.FirstOrDefault(item => item.Title == value);
            if (option == null)
            {
                return null;
            }

            return variables.Keys.ToDictionary(key => key, _ => (object)option.Value);
        }

        /// <summary>
        /// Opens any popup deferred by the axis buttons and clears its flag, so each deferred popup
        /// opens once.
        /// </summary>
        private void CheckAndShowSubPopupsIfNeeded()
        {
            if (Content is not MetricsDropdownController metricsDropdownController)
            {
                return;
            }

            if (WillShowYAxisPopup)
            {
                WillShowYAxisPopup = false;
                metricsDropdownController.ShowYAxisPopup();
            }

            if (WillShowXAxisPopup)
            {
                WillShowXAxisPopup = false;
                metricsDropdownController.ShowValuePopup();
            }
        }
    }
}
