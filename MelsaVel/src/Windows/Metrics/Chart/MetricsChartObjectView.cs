/*
 * A canvas card that shows a line, bar or pie chart built from a SQL query, with a
 * MetricsChartController as its content. The constructor wires the controller's buttons and edit
 * popup. Opening the popup marks the setting as editing, and closing it clears that flag, drops a
 * stale result-set binding and, for EventType None, restarts the refresh countdown. A refresh
 * calls BeforeRefresh on the UI thread to capture the query and clear old results, then
 * RefreshAsync on a worker thread. AppendData receives result rows, buffers them and applies them
 * on the dispatcher. SetObjectData and GetObjectData read and write the same dictionary keys, and
 * axis popups that need fresh columns wait until a refresh finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Tokenizers;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics.Chart;

public class MetricsChartObjectView : MetricsObjectView
{
    /// <summary>
    /// Chooses the "type" key written by GetObjectData: Line gives "line_chart", Bar gives
    /// "bar_chart", and any other style gives "pie_chart".
    /// </summary>
    private readonly TPChartStyle ChartStyle;
    /// <summary>
    /// One-shot flag, cleared the first time the controller loads, so the editor opens only once
    /// even if Loaded fires again.
    /// </summary>
    private bool ShouldShowEditorOnLoad;
    /// <summary>
    /// Set when the Y-axis button needs a fresh result before its popup can list columns;
    /// CheckAndShowSubPopupsIfNeeded opens the popup and clears the flag.
    /// </summary>
    private bool WillShowYAxisPopup;
    private bool WillShowXAxisPopup;
    /// <summary>
    /// Rows collected by AppendData; each call copies and empties the list, so the dispatcher
    /// action works on its own snapshot.
    /// </summary>
    private readonly List<RowInterface> BufferRows = new List<RowInterface>();

    public MetricsChartObjectView(DatabaseService databaseSv, MetricsObject metricsObject,
        TPChartStyle chartStyle, bool showEditor) : base(databaseSv, metricsObject)
    {
        SetResourceReference(StyleProperty, typeof(FlowCanvasItem));
        ChartStyle = chartStyle;
        ShouldShowEditorOnLoad = showEditor;

        var content = new MetricsChartController(databaseSv, chartStyle, Setting, metricsObject);
        SetContent(content);
        IsConnectorEnabled = false;

        content.Loaded += delegate
        {
            if (ShouldShowEditorOnLoad)
            {
                ShouldShowEditorOnLoad = false;
                content.ShowEditing();
            }
        };

        content.UpdateMessage += UpdateMessage;
        
        content.Loaded += delegate
        {
            // On every load, a saved result-set binding is dropped if the editor's query no longer
            // matches the query it was made from.
            ClearResultSetSelectionIfQueryChanged(content.EditorController.QueryEditor.Text);
        };
        
        content.EditPopup.Closed += delegate
        {
            ClearResultSetSelectionIfQueryChanged(content.EditorController.QueryEditor.Text);
        };    

        content.YAxisBtn.Click += YAxisBtnClicked;
        content.XAxisBtn.Click += XAxisBtnClicked;
        
        content.EditPopup.Opened += delegate
        {
            Setting.IsEditing = true;
        };

        content.EditPopup.Closed += delegate
        {
            Setting.IsEditing = false;
        };

        // For EventType None, the counter is reset to RefreshRate and TickTack restarts the cycle;
        // every other event type returns after deselecting.
        content.EditPopup.Closed += delegate
        {
            var canvas = GetCanvas();
            canvas?.Deselect(this);

            // Resume refreshing
            if (Setting.EventType != MetricsEventType.None) return;
            Setting.TickTackCounter = Setting.RefreshRate;
            TickTack();
        };

        content.RefreshBtn.Click += delegate
        {
            // Event-type charts refresh only through RefreshEventAsync, so a manual click only
            // shows a notice.
            if (Setting.EventType == MetricsEventType.Event)
            {
                Alert.Show("Refresh on Event only", "Info");
                return;
            }

            // IsRefreshing stops a second refresh from starting while one is still running.
            if (Setting.IsRefreshing)
            {
                return;
            }

            UpdateStatus(Localizer.Localized("Loading_dots"));
            // BeforeRefresh must run here on the UI thread, before Task.Run, because it reads the
            // editor text from a WPF control and stores it in Setting.Query for RefreshAsync.
            BeforeRefresh();
            Setting.IsRefreshing = true;
            Task.Run(() => { RefreshAsync(); });
        };
    }

    internal override bool IsDatabaseConsumer => true;

    /// <summary>
    /// After the base class applies the service, the controller gets the same one, so the card and
    /// its content query the same database.
    /// </summary>
    protected override void ApplyDatabaseService(DatabaseService databaseSv)
    {
        base.ApplyDatabaseService(databaseSv);
        if (Content is MetricsChartController content)
        {
            content.UpdateDatabaseService(databaseSv);
        }
    }

    /// <summary>
    /// Refreshes first when the editor holds a non-blank query that differs from the last run query
    /// or has produced no columns yet, and only for EventType None. Otherwise the popup opens at
    /// once. Example: editor "SELECT a, b" with Setting.Query "SELECT a" starts a refresh, and the
    /// popup opens after AppendData succeeds.
    /// </summary>
    private void YAxisBtnClicked(object sender, RoutedEventArgs e)
    {
        if (Content is not MetricsChartController content)
        {
            return;
        }
        
        var query = content.EditorController.QueryEditor.Text;
        if (!string.IsNullOrWhiteSpace(query) && (Setting.Query != query || content.ResColumns.Count == 0) &&
            Setting.EventType == MetricsEventType.None)
        {
            WillShowYAxisPopup = true;
            // The pending flag stays set when refresh is stopped or already running; if a refresh
            // is running, its completion opens the popup.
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
            Task.Run(() => { RefreshAsync(); });
            
            return;
        }
        
        content.ShowYAxisPopup();
    }
    
    /// <summary>
    /// Same flow as the Y-axis button, but for the X-axis column popup and its own pending flag.
    /// </summary>
    private void XAxisBtnClicked(object sender, RoutedEventArgs e)
    {
        if (Content is not MetricsChartController content)
        {
            return;
        }

        var query = content.EditorController.QueryEditor.Text;
        if (!string.IsNullOrWhiteSpace(query) && (Setting.Query != query || content.ResColumns.Count == 0) &&
            Setting.EventType == MetricsEventType.None)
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
            Task.Run(() => { RefreshAsync(); });

            return;
        }

        content.ShowXAxisPopup();
    }

    /// <summary>
    /// Missing keys fall back to defaults: refresh rate 3, all boolean display flags true, label
    /// count 100, rotation 0, no minimum Y. The boolean keys are cast directly, so when present
    /// they must hold bool values or the cast throws.
    /// </summary>
    public override void SetObjectData(Dictionary<string, object> data)
    {
        base.SetObjectData(data);

        // Parsing via ToString accepts both 5 and "5"; a value that does not parse falls back to
        // 3.
        if (data.ContainsKey("refresh_rate") && int.TryParse(data["refresh_rate"].ToString(), out var refreshRate))
        {
            Setting.RefreshRate = refreshRate;
        }
        else
        {
            Setting.RefreshRate = 3;
        }
        
        var eventType = data.ContainsKey("event_type") ? data["event_type"]?.ToString() : null;
        // RefreshRate must be set before this line because the event type is derived from it.
        Setting.EventType = MeticsEventTypeExtension.ToMetricsEventType(eventType, Setting.RefreshRate);
        
        var color = ChartColorSelection.Read(data, "color", "color_index", 0);
        Setting.FirstSeriesColor.Set(color.Hex, color.Index);
        Setting.ShowYAxisGridLines = data.ContainsKey("show_y_axis_grid_lines") ? (bool)data["show_y_axis_grid_lines"] : true;
        Setting.ShowXAxisGridLines = data.ContainsKey("show_x_axis_grid_lines") ? (bool)data["show_x_axis_grid_lines"] : true;
        Setting.ShowYAxisValueOnTop = data.ContainsKey("show_y_axis_value_on_top") ? (bool)data["show_y_axis_value_on_top"] : true;
        Setting.CalculatePercentage = data.ContainsKey("calculate_the_percentage") ? (bool)data["calculate_the_percentage"] : true;
        Setting.ShowValueOutsideChart = data.ContainsKey("show_value_outside_chart") ? (bool)data["show_value_outside_chart"] : true;
        // Stored as a fraction and scaled to the slider's range: 0.5 becomes 50. GetObjectData
        // divides by 100 again.
        Setting.LabelCount = data.ContainsKey("label_count") && double.TryParse(data["label_count"].ToString(), out var xLabelCount) ? xLabelCount * 100 : 100.0;
        Setting.LabelRotation = data.ContainsKey("label_rotation_angle") && double.TryParse(data["label_rotation_angle"].ToString(), out var xLabelRotation) ? xLabelRotation : 0.0;
        Setting.MinYAxisValue = data.ContainsKey("min_y_axis_value") ? ParseMinYAxisValue(data["min_y_axis_value"]) : null;

        // Read before the controller check, so the binding is kept even when the content is not a
        // chart controller or data is empty.
        ResultSetIndex = MetricsResultSet.ReadIndex(data);
        ResultSetQuery = MetricsResultSet.ReadQuery(data);

        if (Content == null || Content is not MetricsChartController content || data.Count == 0) return;
        var query = data.ContainsKey("query") ? (string)data["query"] : "";
        content.LabelTb.Text = data.ContainsKey("label") ? (string)data["label"] : "";
        content.EditorController.QueryEditor.Text = query;

        // Selection waits until the combobox has loaded; EventTypeLoaded detaches itself, so it
        // runs once per subscription.
        content.EventTypeCbb.Loaded += EventTypeLoaded;

        // Only a List<object> is accepted, with each entry converted to text; any other shape
        // leaves no Y columns.
        if (data.ContainsKey("y_axis") && data["y_axis"] is List<object> yAxisRaw)
        {
            content.ChartYColumns = new List<string>();
            foreach (var key in yAxisRaw)
            {
                content.ChartYColumns.Add(key.ToString());
            }
        }
        else
        {
            content.ChartYColumns = new List<string>();
        }

        // A missing or null x_axis becomes an empty string.
        content.ChartXColumn = data.TryGetValue("x_axis", out var xAxisValue) ? xAxisValue?.ToString() ?? "" : "";
        content.ColumnTokenField.AddTokens(content.ChartYColumns);
        content.XColumnTokenField.AddToken(content.ChartXColumn);

        content.StatusColorGrid.Background = Setting.FirstSeriesBrush;

        content.YGridChb.IsChecked = Setting.ShowYAxisGridLines;
        content.XGridChb.IsChecked = Setting.ShowXAxisGridLines;
        content.YValueCbb.IsChecked = Setting.ShowYAxisValueOnTop;
        content.OuterCb.IsChecked = Setting.ShowValueOutsideChart;
        content.PercentCb.IsChecked = Setting.CalculatePercentage;

        content.XLabelCountSld.Value = Setting.LabelCount;
        // Maps the angle to slider units: -90 gives 0, 0 gives 50, 90 gives 100.
        content.RotateSld.Value = (Setting.LabelRotation + 90) / 1.8;
        // Invariant culture keeps '.' as the decimal separator whatever the user's locale.
        content.MinYAxisValueTb.Text = Setting.MinYAxisValue?.ToString(CultureInfo.InvariantCulture) ?? "";

        // With a blank query, no load-time refresh is scheduled.
        if (string.IsNullOrWhiteSpace(query)) return;
        content.Loaded += ObjectControllerOnLoaded;
    }

    /// <summary>
    /// If the controller already holds rows or columns, it shows them and reports OK without
    /// querying. Otherwise TickTack starts the cycle from a counter set to RefreshRate.
    /// </summary>
    private void ObjectControllerOnLoaded(object sender, EventArgs e)
    {
        if (Content is not MetricsChartController content)
        {
            return;
        }

        Setting.TickTackCounter = Setting.RefreshRate;
        if (content.ResRows.Count == 0 && content.ResColumns.Count == 0)
        {
            TickTack();
        }
        else
        {
            content.ShowResult();
            Setting.TickTackCounter = 0;
            Setting.IsRefreshing = false;
            UpdateStatus("OK");
            CheckAndShowSubPopupsIfNeeded();
        }
    }

    /// <summary>
    /// Maps the event type to a combobox data context: Event gives "-1", None gives "-2", and any
    /// other type gives the refresh rate as text, such as "3".
    /// </summary>
    private void EventTypeLoaded(object sender, RoutedEventArgs e)
    {
        if (Content is not MetricsChartController content)
        {
            return;
        }

        content.EventTypeCbb.Loaded -= EventTypeLoaded;

        switch (Setting.EventType)
        {
            case MetricsEventType.Event:
                MetricsComboboxExtension.SelectDataContext(content.EventTypeCbb, "-1");
                break;
            case MetricsEventType.None:
                MetricsComboboxExtension.SelectDataContext(content.EventTypeCbb, "-2");
                break;
            default:
                MetricsComboboxExtension.SelectDataContext(content.EventTypeCbb, Setting.RefreshRate.ToString());
                break;
        }
    }
    
    /// <summary>
    /// Writes the keys SetObjectData reads. Dictionary.Add throws if the base data already holds
    /// one of these keys.
    /// </summary>
    public override Dictionary<string, object> GetObjectData()
    {
        var data = base.GetObjectData();
        if (Content is MetricsChartController content)
        {
            var type = ChartStyle == TPChartStyle.Line ? "line_chart" : ChartStyle == TPChartStyle.Bar ? "bar_chart" : "pie_chart";
            data.Add("type", type);
            data.Add("label", content.LabelTb.Text);
            data.Add("query", content.EditorController.QueryEditor.Text);
            data.Add("refresh_rate", Setting.RefreshRate);
            data.Add("event_type", Setting.EventType.ToMetricsEventString());
            data.Add("y_axis", content.ChartYColumns.Cast<object>().ToList());
            data.Add("x_axis", content.ChartXColumn);
            Setting.FirstSeriesColor.WriteTo(data, "color", "color_index");
            data.Add("show_y_axis_grid_lines", Setting.ShowYAxisGridLines);
            data.Add("show_x_axis_grid_lines", Setting.ShowXAxisGridLines);
            data.Add("show_y_axis_value_on_top", Setting.ShowYAxisValueOnTop);
            // Converts slider units back to a fraction: 50 is saved as 0.5.
            data.Add("label_count", Setting.LabelCount / 100.0);
            data.Add("label_rotation_angle", Setting.LabelRotation);
            data.Add("calculate_the_percentage", Setting.CalculatePercentage);
            data.Add("show_value_outside_chart", Setting.ShowValueOutsideChart);
            // The key is omitted when no minimum is set, and SetObjectData reads a missing key as
            // null.
            if (Setting.MinYAxisValue.HasValue)
            {
                data.Add("min_y_axis_value", Setting.MinYAxisValue.Value);
            }
            // Index 0 is the first result set, which ClearResultSetSelectionIfQueryChanged also
            // resets to, so it is not written.
            if (ResultSetIndex > 0)
            {
                data.Add("result_set_index", ResultSetIndex);
                data.Add("result_set_query", ResultSetQuery);
            }
        }
        return data;
    }

    /// <summary>
    /// If the query changed since this chart was bound to its result, drop the binding so the
    /// chart goes back to reading the first result set, and tell the user.
    /// </summary>
    private void ClearResultSetSelectionIfQueryChanged(string query)
    {
        if (ResultSetIndex <= 0 || MetricsResultSet.IsSameQuery(ResultSetQuery, query))
        {
            return;
        }

        // Captured before the reset and shown one-based: index 2 is reported as "Result 3".
        var resultNumber = ResultSetIndex + 1;
        ResultSetIndex = 0;
        ResultSetQuery = "";
        OnResultSetSelectionCleared();

        var label = (Content as MetricsChartController)?.LabelTb.Text;
        // BeginInvoke queues the alert, so the caller (a Loaded or Closed handler, or
        // BeforeRefresh) finishes before the modal dialog appears.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Alert.Show(
                $"The query of chart \"{label}\" changed, so it no longer reads Result {resultNumber} of the query it was made from. It now reads the first result set.\n\n" +
                $"To chart Result {resultNumber} again, run the query in a SQL editor, select that result and add it to the Metrics Board.",
                "Metrics",
                new AlertOption { Owner = Window.GetWindow(this) });
        }));
    }

    /// <summary>
    /// Takes double and float values directly and parses anything else as text, first with
    /// invariant culture and then with the current culture. NaN, infinity, blank and unparsable
    /// input all give null. Example: "1,5" fails the invariant parse, but in a culture with a comma
    /// decimal separator the current-culture parse gives 1.5.
    /// </summary>
    private static double? ParseMinYAxisValue(object value)
    {
        if (value == null)
        {
            return null;
        }

        if (value is double doubleValue)
        {
            return !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue) ? doubleValue : null;
        }

        if (value is float floatValue)
        {
            return !float.IsNaN(floatValue) && !float.IsInfinity(floatValue) ? floatValue : null;
        }

        var text = value.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedValue) ||
               double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedValue)
            ? !double.IsNaN(parsedValue) && !double.IsInfinity(parsedValue) ? parsedValue : null
            : null;
    }

    /// <summary>
    /// Flushes the buffer even when res is null; that case still runs on the dispatcher and ends as
    /// Error.
    /// </summary>
    public override void AppendData(QueryResultInterface res)
    {
        if (res != null)
        {
            BufferRows.AddRange(res.Rows);
        }

        var rows = new List<RowInterface>();
        rows.AddRange(BufferRows);
        BufferRows.Clear();
            
        this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
            if (rows.Count > 0)
            {
                // Update previous result with newest result change
                // Then load the result of leftover rows 
                RowUpdate.RestoreUpdateToRows(rows);
            }

            if (Content is not MetricsChartController content)
            {
                return;
            }

            // ignoreEditing is true, so the query message appears even while the edit popup is
            // open.
            UpdateMessage(res?.Message ?? "", true);

            // The counter is reset and IsRefreshing cleared so the next refresh can start; pending
            // axis popups are not opened on failure.
            if (res == null || res.Status != QueryStatus.Successfully)
            {
                content.ShowMessage();
                Setting.TickTackCounter = 0;
                Setting.IsRefreshing = false;
                UpdateStatus("Error");
                return;
            }
            
            // A result without columns leaves ResColumns and ResRows unchanged, and the chart
            // reloads from what it already held.
            if (res.Columns.Count != 0)
            {
                content.ResColumns.Clear();
                content.ResColumns.AddRange(res.Columns);
                content.ResRows.AddRange(rows);
                content.BuildColumnSource();
                content.BuildXAxisColumnSource();
                RowUpdate.LoadMetaForCache();
            }

            content.ReloadChart();
            content.ShowResult();
            // The success path ends the refresh and then opens any axis popup deferred by the
            // button handlers.
            Setting.TickTackCounter = 0;
            Setting.IsRefreshing = false;
            UpdateStatus("OK");
            CheckAndShowSubPopupsIfNeeded();
        }));
    }

    internal override bool ShouldRefresh()
    {
        return true;
    }

    /// <summary>
    /// The database service is resolved before anything else. The query is captured, the binding is
    /// checked, and rows, columns and cache are cleared so the next AppendData starts empty.
    /// </summary>
    internal override void BeforeRefresh()
    {
        RefreshResolvedDatabaseService();
        
        if (Content is not MetricsChartController content)
        {
            return;
        }
        
        Setting.Query = content.EditorController.QueryEditor.Text;
        ClearResultSetSelectionIfQueryChanged(Setting.Query);
        content.ResRows.Clear();
        content.ResColumns.Clear();
        RowUpdate.ClearCache();
        // A blank query shows NO_DATA instead of the loading text.
        if (string.IsNullOrWhiteSpace(Setting.Query))
        {
            UpdateMessage(Localizer.Localized("NO_DATA"), false);
            return;
        }
        
        UpdateMessage(Localizer.Localized("Loading_dots"), false);
    }

    /// <summary>
    /// Status text is suppressed while the edit popup is open.
    /// </summary>
    internal override void ShowStatus(string status)
    {
        if (Setting.IsEditing)
        {
            return;
        }

        if (Content is not MetricsChartController content)
        {
            return;
        }
            
        content.StatusTbl.Text = status;
    }

    /// <summary>
    /// Callers pass ignoreEditing to let query results and errors through while the popup is open.
    /// </summary>
    internal override void UpdateMessage(string message, bool ignoreEditing)
    {
        if (!ignoreEditing && Setting.IsEditing)
        {
            return;
        }
        
        if (Content is not MetricsChartController content)
        {
            return;
        }

        content.MessageTbl.Text = message;
    }

    /// <summary>
    /// Runs on a worker thread. A blank query ends the refresh at once, and status and pending
    /// popups are updated through the dispatcher.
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
            });
            return;
        }

        Execute(Setting.Query);
    }
    
    /// <summary>
    /// Acts only for EventType Event; all checks and substitution run on the UI thread.
    /// </summary>
    internal override void RefreshEventAsync(Dictionary<string, object> variables)
    {
        if (Setting.EventType != MetricsEventType.Event)
        {
            return;
        }

        Dispatcher.Invoke(() =>
        {
            // Warn if db is not selected
            if (!TryGetActiveDatabaseService(out var activeDatabaseSv, out var error))
            {
                UpdateMessage(error, true);
                UpdateStatus("Error");
                return;
            }

            if (string.IsNullOrWhiteSpace(Setting.Query))
            {
                UpdateStatus("OK");
                return;
            }

            var eventQuery = Setting.Query;
            var tokenizer = new QueryParamsTokenizer(eventQuery, true);
            // Matches a '$' followed by word characters or dots, such as "$user.id".
            var systemVariables = tokenizer.GetVariables("\\$[\\w.]+");
            if (systemVariables.Count > 0)
            {
                // Replaces from last to first, so the Start offsets of earlier variables stay
                // valid when a replacement changes the text length.
                for (var i = systemVariables.Count - 1; i >= 0; i--)
                {
                    var systemVariable = systemVariables[i];
                    // Names absent from variables, and null values, are replaced with an empty
                    // string.
                    systemVariable.Value = variables.ContainsKey(systemVariable.Name)
                        ? variables[systemVariable.Name]?.ToString() ?? ""
                        : "";
                    eventQuery = StringUtils.Replace(eventQuery, systemVariable.Start, systemVariable.Length, systemVariable.Value);
                }
            }

            if (string.IsNullOrWhiteSpace(eventQuery))
            {
                return;
            }

            Execute(eventQuery);
        });
    }

    /// <summary>
    /// Opens each deferred popup at most once per request, clearing its flag first.
    /// </summary>
    private void CheckAndShowSubPopupsIfNeeded()
    {
        if (Content is not MetricsChartController content)
        {
            return;
        }
        
        if (WillShowYAxisPopup)
        {
            WillShowYAxisPopup = false;
            content.ShowYAxisPopup();
        }
        
        if (WillShowXAxisPopup)
        {
            WillShowXAxisPopup = false;
            content.ShowXAxisPopup();
        }
    }
}
