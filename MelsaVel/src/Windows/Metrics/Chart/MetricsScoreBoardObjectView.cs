/*
 * Hosts a scoreboard metric on the metrics canvas: it builds a MetricsScoreBoardController as its
 * content, restores and saves its settings through a dictionary, and runs the query that fills the
 * score and detail values. A refresh starts on the UI thread in BeforeRefresh, which copies the
 * editor text into Setting.Query and clears old rows and columns. RefreshAsync then runs on a
 * worker task and calls Execute. Results come back through AppendData, which moves the rows to the
 * UI thread, rebuilds the column choices and reloads the view. The Setting object holds the state
 * that these steps share, such as IsRefreshing, TickTackCounter and IsEditing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Metrics.Scoreboard;
using RalraRa;
using MelsaVel.Source.Tokenizers;
using ColumnInterface = MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface;
using Paragraph = System.Windows.Documents.Paragraph;
using QueryResultInterface = MelsaVel.Source.Drivers.SQL.Interfaces.QueryResultInterface;
using RowInterface = MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface;
using TextSelection = System.Windows.Documents.TextSelection;

namespace MelsaVel.Source.Windows.Metrics.Chart
{
    public class MetricsScoreBoardObjectView: MetricsObjectView
    {
	    /// <summary>
	    /// One-shot flag; the content's Loaded handler clears it before opening the editor, so the
	    /// editor opens on the first load only, even if Loaded fires again when the element is
	    /// re-added to the visual tree.
	    /// </summary>
	    private bool ShouldShowEditorOnLoad = false;
	    /// <summary>
	    /// Set when a score or detail button click has to wait for a refresh;
	    /// CheckAndShowSubPopupsIfNeeded reads it after data arrives, so the popup lists the
	    /// columns of the new result.
	    /// </summary>
	    private bool WillShowYAxisPopup = false;
	    private bool WillShowXAxisPopup = false;
	    
	    // For partial update app mode
        private readonly List<RowInterface> BufferRows = new List<RowInterface>();

        public MetricsScoreBoardObjectView(DatabaseService databaseSv, MetricsObject metricsObject, bool showEditor) : base(databaseSv, metricsObject)
        {
            // Takes its style from the FlowCanvasItem resource so it looks like the other canvas
            // items.
            this.SetResourceReference(StyleProperty, typeof(FlowCanvasItem));
            ShouldShowEditorOnLoad = showEditor;

            var content = new MetricsScoreBoardController(databaseSv, Setting, metricsObject);
            this.SetContent(content);
            this.IsConnectorEnabled = false;
            
            content.Loaded += delegate
            {
	            if (!ShouldShowEditorOnLoad) { return; }
	            ShouldShowEditorOnLoad = false;          
	            content.ShowEditing();
            };
            content.UpdateMessage += UpdateMessage;
            
            // Called after SetContent, because the handlers are attached to buttons and popups
            // that belong to the controller just created.
            AppendEvents(content);
        }

        internal override bool IsDatabaseConsumer => true;

        /// <summary>
        /// Passes a replaced database service down to the controller too, so the controller's
        /// editor and view use the same service as this object.
        /// </summary>
        protected override void ApplyDatabaseService(DatabaseService databaseSv)
        {
            base.ApplyDatabaseService(databaseSv);
            if (this.Content is MetricsScoreBoardController controller)
            {
                controller.UpdateDatabaseService(databaseSv);
            }
        }

        private void AppendEvents(MetricsScoreBoardController content)
        {
	        content.ScoreBtn.Click += YAxisBtnClicked;
	        content.DetailBtn.Click += XAxisBtnClicked;
	        // IsEditing stays true while the edit popup is open; ShowStatus ignores status changes
	        // during that time, and so does UpdateMessage unless its caller forces it.
	        content.EditPopup.Opened += delegate
	        {
		        Setting.IsEditing = true;
	        };
	        content.EditPopup.Closed += delegate
	        {
		        Setting.IsEditing = false;
	        };
	        // On close the item is deselected. For Tick metrics the countdown restarts at
	        // RefreshRate and TickTack is called, so a query changed in the editor runs on the
	        // next cycle.
	        content.EditPopup.Closed += delegate
	        {
		        var canvas = GetCanvas();
		        canvas?.Deselect(this);
            
		        // MetricsEventType.Auto + RefreshRate > 0: will not execute again if query not changed
		        if (Setting.EventType != MetricsEventType.Tick) { return; }
		        Setting.TickTackCounter = Setting.RefreshRate;
		        TickTack();
	        };
	        
	        // IsRefreshing is set on the UI thread before the worker task starts, so a second
	        // click made before RefreshAsync begins returns early instead of starting a second
	        // query.
	        content.RefreshBtn.Click += delegate
	        {
                // Manual refresh is no needed for "EVENT" type
                if (Setting.EventType == MetricsEventType.Event)
                {
	                Alert.Show("Refresh on Event only", "Info");
	                return;
                }
                if (Setting.IsRefreshing) { return; }
                UpdateStatus(Localizer.Localized("Loading_dots"));
                // BeforeRefresh must run here on the UI thread because it reads the editor text;
                // only RefreshAsync goes to the worker.
                BeforeRefresh();
                Setting.IsRefreshing = true;
                Task.Run(delegate
                {
	                RefreshAsync();
                });
	        };
        }

        /// <summary>
        /// Opens the score column popup. If the editor query is not blank, differs from the last
        /// run Setting.Query or has no result columns yet, and the metric is Tick, the popup is
        /// deferred: the flag is set and a refresh starts. The flag stays set even when StopRefresh
        /// or a running refresh blocks the new one, so the popup appears when the next result
        /// arrives. Other event types, or a blank query, open the popup at once with the columns
        /// already known.
        /// </summary>
        private void YAxisBtnClicked(object sender, RoutedEventArgs e)
        {
	        if (this.Content is not MetricsScoreBoardController controller) return;
	        var query = controller.EditorController.QueryEditor.Text;

	        if (!string.IsNullOrWhiteSpace(query))
	        {
		        if (Setting.Query != query || controller.ResColumns.Count == 0)
		        {
			        if (Setting.EventType == MetricsEventType.Tick)
			        {
				        WillShowYAxisPopup = true;	// Delay show YAxis Popup
				        if (Setting.StopRefresh || IsBoardStopRefresh) { return; }
				        if (Setting.IsRefreshing) { return; }
				        UpdateStatus(Localizer.Localized("Loading_dots"));
				        BeforeRefresh();
				        Setting.IsRefreshing = true;
				        Task.Run(delegate
				        {
					        RefreshAsync();
				        });
				        return;
			        }
		        }
	        }
	        controller.ShowYAxisPopup();
        }

        /// <summary>
        /// Same deferral as the score button, but for the detail popup and its own flag.
        /// </summary>
        private void XAxisBtnClicked(object sender, RoutedEventArgs e)
        {
	        if (this.Content is not MetricsScoreBoardController controller) return;
	        var query = controller.EditorController.QueryEditor.Text;
	        
	        if (!string.IsNullOrWhiteSpace(query))
	        {
		        if (Setting.Query != query || controller.ResColumns.Count == 0)
		        {
			        if (Setting.EventType == MetricsEventType.Tick)
			        {
				        WillShowXAxisPopup = true;	// Delay show XAxis Popup
				        if (Setting.StopRefresh || IsBoardStopRefresh) { return; }
				        if (Setting.IsRefreshing) { return; }
				        UpdateStatus(Localizer.Localized("Loading_dots"));
				        BeforeRefresh();
				        Setting.IsRefreshing = true;
				        Task.Run(delegate
				        {
					        RefreshAsync();
				        });
				        return;
			        }
		        }
	        }
	        controller.ShowDetailPopup();
        }
        
        /// <summary>
        /// Restores the settings first, then the controller fields. A missing or unparsable
        /// refresh_rate becomes 3, for example "abc" gives 3 and "10" gives 10. The event type is
        /// derived from the event_type string together with that rate. Colors default to palette
        /// indexes 1 for score and 3 for detail.
        /// </summary>
        public override void SetObjectData(Dictionary<string, object> data)
        {
            base.SetObjectData(data);

            if (data.ContainsKey("refresh_rate") 
                && int.TryParse(data["refresh_rate"].ToString(), out var refreshRate))
            {
	            Setting.RefreshRate = refreshRate;
            }
            else
            {
                Setting.RefreshRate = 3;
            }

            var metricEvent = data.ContainsKey("event_type") ? data["event_type"]?.ToString() : null;
            Setting.EventType = metricEvent.ToMetricsEventType(Setting.RefreshRate);

            var scoreBg = ChartColorSelection.Read(data, "score_color", "score_color_index", 1);
            Setting.ScoreColor.Set(scoreBg.Hex, scoreBg.Index);

            var detailBg = ChartColorSelection.Read(data, "detail_color", "detail_color_index", 3);
            Setting.DetailColor.Set(detailBg.Hex, detailBg.Index);

            // Settings are applied before this check, so they take effect even when the content is
            // not a scoreboard controller.
            if (Content is not MetricsScoreBoardController controller) return;

            // An empty dictionary keeps the default settings above and leaves the controller's
            // text fields and tokens untouched.
            if (data.Count == 0) { return; }
            // These direct string casts accept null but throw InvalidCastException for a value of
            // any other type; the unit keys use an "is string" test and skip such values instead.
            var query = data.ContainsKey("query") ? (string)data["query"] : "";
            controller.LabelTb.Text = data.ContainsKey("label") ? (string)data["label"] : "";
            controller.EditorController.QueryEditor.Text = query;

            // Load event type only OnLoaded to avoid overwriting changes
            controller.EventTypeCbb.Loaded += EventTypeLoaded;

            if (data.ContainsKey("score_unit"))
            {
	            if (data["score_unit"] is string result)
	            {
		            controller.ScoreUnitTb.Text = result;
	            }
            }
            var score = data.ContainsKey("score") ? (string)data["score"] : "";
            controller.ScoreColumn = score;
            // The bool cast requires a boxed bool when the key is present.
            controller.ScoreThousandCbx.IsChecked = data.ContainsKey("score_num_use_thousand_separator") 
                                                    && (bool)data["score_num_use_thousand_separator"];
            controller.ScoreTokenField.AddToken(controller.ScoreColumn);
            controller.ScoreColorGrid.Background = Setting.ScoreBrush;
            
            if (data.ContainsKey("detail_unit"))
            {
	            if (data["detail_unit"] is string result)
	            {
		            controller.DetailUnitTb.Text = result;
	            }
            }
            var detail = data.ContainsKey("detail") ? (string)data["detail"] : "";
            controller.DetailColumn = detail;
            controller.DetailThousandCbx.IsChecked = data.ContainsKey("detail_num_use_thousand_separator") 
                                                     && (bool)data["detail_num_use_thousand_separator"];
            controller.DetailTokenField.AddToken(controller.DetailColumn);
            controller.DetailColorGrid.Background = Setting.DetailBrush;

            // Only a saved, non-blank query schedules the first run on load; an empty scoreboard
            // never queries by itself.
            if (string.IsNullOrWhiteSpace(query)) return;
            controller.Loaded += ObjectControllerOnLoaded;
        }

        /// <summary>
        /// Runs on the controller's Loaded event. If the controller has no result columns and no
        /// rows, the Tick countdown starts from RefreshRate and TickTack is called. Otherwise the
        /// rows already held are redrawn without querying, the state is marked idle with status OK,
        /// and any deferred popup is shown.
        /// </summary>
        private void ObjectControllerOnLoaded(object sender, RoutedEventArgs e)
        {
	        if (this.Content is not MetricsScoreBoardController controller) return;
	        Setting.TickTackCounter = Setting.RefreshRate;
	        if (controller.ResColumns.Count == 0 && controller.ResRows.Count == 0)
	        {
		        TickTack();
		        return;
	        }
	        
            // Just reload view
            controller.ReloadData();
            Setting.TickTackCounter = 0;
            Setting.IsRefreshing = false;
            UpdateStatus("OK");
            CheckAndShowSubPopupsIfNeeded();
        }

        /// <summary>
        /// Removes itself first so the saved choice is applied once and later user changes are not
        /// overwritten. Event maps to data context "-1", None maps to "-2", and any other type
        /// selects the rate, for example RefreshRate 5 selects "5".
        /// </summary>
        private void EventTypeLoaded(object sender, RoutedEventArgs e)
        {
	        if (this.Content is not MetricsScoreBoardController controller) return;
	        controller.EventTypeCbb.Loaded -= EventTypeLoaded;
	        
	        switch (Setting.EventType)
	        {
		        case MetricsEventType.Event:
			        controller.EventTypeCbb.SelectDataContext("-1");
			        break;
		        case MetricsEventType.None:
			        controller.EventTypeCbb.SelectDataContext("-2");
			        break;
		        default:
			        controller.EventTypeCbb.SelectDataContext(Setting.RefreshRate.ToString());
			        break;
	        }
        }
        
        /// <summary>
        /// Writes the same keys that SetObjectData reads, so a saved board loads back the same way.
        /// A null IsChecked is saved as false. The "type" and controller keys are added only when
        /// the content is a scoreboard controller.
        /// </summary>
        public override Dictionary<string, object> GetObjectData()
        {
            var result = base.GetObjectData();
            if (Content is MetricsScoreBoardController controller)
            {
                result.Add("type", "scoreboard");
                result.Add("label", controller.LabelTb.Text);
                result.Add("query", controller.EditorController.QueryEditor.Text);
            
                result.Add("refresh_rate", Setting.RefreshRate);
                result.Add("event_type", Setting.EventType.ToMetricsEventString());

                result.Add("score_unit", controller.ScoreUnitTb.Text);
                result.Add("score", controller.ScoreColumn);
                result.Add("score_num_use_thousand_separator", controller.ScoreThousandCbx.IsChecked ?? false);
                Setting.ScoreColor.WriteTo(result, "score_color", "score_color_index");
            
                result.Add("detail_unit", controller.DetailUnitTb.Text);
                result.Add("detail", controller.DetailColumn);
                result.Add("detail_num_use_thousand_separator", controller.DetailThousandCbx.IsChecked ?? false);
                Setting.DetailColor.WriteTo(result, "detail_color", "detail_color_index");
            }
            return result;
        }

        /// <summary>
        /// Rows from res are added to BufferRows, copied into a local list, and the buffer is
        /// cleared before the UI thread work begins, so rows from a later call go into an empty
        /// buffer. A null res still flushes any buffered rows and ends with status Error.
        /// </summary>
        public override void AppendData(QueryResultInterface res)
        {
            if (res != null)
            {
                BufferRows.AddRange(res.Rows);
            }
            # pragma warning disable CS0618 // Type or member is obsolete
            var cacheRows = new List<RowInterface>();
            cacheRows.AddRange(BufferRows);
            BufferRows.Clear();

            // Dispatcher.Invoke blocks the calling thread until the UI work below has finished.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate
            {
	            // Combine current rows and cache rows
	            if (cacheRows.Count > 0)
	            {
		            RowUpdate.RestoreUpdateToRows(cacheRows);
	            }
	            
	            if (this.Content is not MetricsScoreBoardController controller) return;
	            // Passes true so the result message is shown even while the edit popup is open.
	            UpdateMessage(res?.Message ?? "", true);
	            // Both branches end the refresh by zeroing the countdown and clearing
	            // IsRefreshing; only the status text differs.
	            if (res == null || res.Status != QueryResultInterface.Success)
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
	            // Columns are replaced on each call but rows are appended. Calls carrying 3 rows
	            // and then 2 rows leave 5 rows with the second call's columns, until BeforeRefresh
	            // clears both lists.
	            controller.ResColumns.Clear();
	            controller.ResColumns.AddRange(res?.Columns ?? new List<ColumnInterface>());
	            
	            controller.ResRows.AddRange(cacheRows);
	            
	            // Need rebuild combobox source
	            controller.BuildScoreColumnSource();
	            controller.BuildDetailColumnSource();

	            RowUpdate.LoadMetaForCache();
	            controller.ReloadData();
	            // Deferred popups open only now, after the column sources have been rebuilt from
	            // the new result.
	            CheckAndShowSubPopupsIfNeeded();
            });
        }

        /// <summary>
        /// Returns true in every case, so this view does not hold back any refresh.
        /// </summary>
        internal override bool ShouldRefresh()
        {
	        return true;
        }

        /// <summary>
        /// Setting.Query is the query that was last run. RefreshAsync executes it, and the axis
        /// buttons compare the editor text against it to decide whether a new run is needed. The
        /// cached row updates are also cleared so AppendData starts from an empty state.
        /// </summary>
        internal override void BeforeRefresh() 
        {
	        RefreshResolvedDatabaseService();
	        if (this.Content is not MetricsScoreBoardController controller) return;
	        Setting.Query = controller.EditorController.QueryEditor.Text;
	        controller.ResRows.Clear();
	        controller.ResColumns.Clear();
	        
	        // Clear cache rows
	        RowUpdate.ClearCache();

	        if (string.IsNullOrWhiteSpace(Setting.Query))
	        {
		        UpdateMessage(Localizer.Localized("NO_DATA"), true);
		        return;
	        }
	        UpdateStatus(Localizer.Localized("Loading_dots"));
        }

        /// <summary>
        /// Status changes are dropped while editing, so the status text does not change under the
        /// open editor.
        /// </summary>
        internal override void ShowStatus(string status)
        {
	        if (Setting.IsEditing) { return; }

	        if (this.Content is not MetricsScoreBoardController controller) return;
	        controller.StatusTbl.Text = status;
        }
        
        /// <summary>
        /// The message is written into the score text itself, so an error or info message takes the
        /// place of the displayed score. Nothing is shown while no query has been run.
        /// </summary>
        internal override void UpdateMessage(String message, bool ignoreEditing)
        {
	        if (!ignoreEditing && Setting.IsEditing) { return; }
	        if (string.IsNullOrWhiteSpace(Setting.Query)) { return; }
	        if (this.Content is not MetricsScoreBoardController controller) return;
	        controller.ScoreTbl.Text = message;
        }

        /// <summary>
        /// Runs on a worker thread. With a blank query it resets the refresh state without
        /// executing, and uses the Dispatcher for the UI calls so pending popup requests are still
        /// handled.
        /// </summary>
        internal override void RefreshAsync() 
        {
	        if (string.IsNullOrWhiteSpace(Setting.Query))
	        {
		        Setting.IsRefreshing = false;
		        Setting.TickTackCounter = 0;
		        this.Dispatcher.Invoke(delegate
		        {
			        UpdateStatus("");
			        CheckAndShowSubPopupsIfNeeded();
		        });
		        return;
	        }
	        Execute(Setting.Query);
        }
        
        /// <summary>
        /// Only Event metrics react. Everything runs inside Dispatcher.Invoke, and the database
        /// service is checked first so a missing connection shows its error instead of running.
        /// </summary>
        internal override void RefreshEventAsync(Dictionary<string, object> variables)
        {
	        if (Setting.EventType != MetricsEventType.Event) { return; }
	        
	        this.Dispatcher.Invoke(delegate
	        {
		        if (!TryGetActiveDatabaseService(out var _, out var dbError))
		        {
			        UpdateMessage(dbError, true);
			        UpdateStatus("Error");
			        return;
		        }
		        if (string.IsNullOrWhiteSpace(Setting.Query))
		        {
			        UpdateStatus("OK");
			        return;
		        }
		        var query = Setting.Query;

		        // Parse Variables
		        var parser = new QueryParamsTokenizer(query, true);
		        // Matches a dollar sign followed by word characters or dots, such as "$user.id".
		        var variableMatches = parser.GetVariables("\\$[\\w.]+");

		        if (variableMatches.Count > 0)
		        {
			        // Replace the last element to the start to avoid messing up ranges
			        for (var i = variableMatches.Count - 1; i >= 0; i--)
			        {
				        var match = variableMatches[i];
				        match.Value = variables.ContainsKey(match.Name) ? (variables[match.Name]?.ToString() ?? "") : "";
				        query = StringUtils.Replace(query, match.Start, match.Length, match.Value);
			        }
		        }
		        // If the query is blank after substitution, nothing runs and the status is left as
		        // it was.
		        if (string.IsNullOrWhiteSpace(query)) { return; }
		        Execute(query);
	        });
        }
        
        /// <summary>
        /// Each flag is cleared before its popup opens, so each deferred request shows once; both
        /// popups may open if both were requested.
        /// </summary>
        private void CheckAndShowSubPopupsIfNeeded()
        {
	        if (this.Content is not MetricsScoreBoardController controller) return;
	        if (WillShowYAxisPopup)
	        {
		        WillShowYAxisPopup = false;
		        controller.ShowYAxisPopup();
	        }
	        if (WillShowXAxisPopup)
	        {
		        WillShowXAxisPopup = false;
		        controller.ShowDetailPopup();
	        }
        }
        
    }
}
