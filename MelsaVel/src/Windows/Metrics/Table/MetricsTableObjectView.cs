/*
 * Shows a metrics object as a data table filled from the query in its editor, refreshed on tick,
 * by the refresh button or through OnEvent. A refresh begins on the UI thread in BeforeRefresh,
 * which commits edits, captures the query and registers a new generation with a static coordinator
 * keyed by object id. RefreshAsync or RefreshEventAsync then queues the query on the database
 * service, and its result returns through AppendData to the UI thread. Generation checks drop
 * stale results and completions, and views of the same object can share one running query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Control;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;
using RalraRa;
using MelsaVel.Source.Tokenizers;

namespace MelsaVel.Source.Windows.Metrics.Table
{
    public class MetricsTableObjectView : MetricsObjectView
    {
        /// <summary>
        /// Unique per view instance (32 hex digits, no hyphens); it tells instances apart in the
        /// coordinator even when they share an object id, and is the last-resort id in
        /// RefreshObjectId.
        /// </summary>
        private readonly string InstanceId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Set from the constructor argument and cleared the first time the controller loads, so
        /// the editor is opened only once.
        /// </summary>
        private bool ShouldShowEditorOnLoad = false;

        /// <summary>
        /// Last successful result, kept so a reloaded controller can show data without querying;
        /// cleared in BeforeRefresh and refilled by AppendCachedData.
        /// </summary>
        private List<RowInterface> CachedRows = new();
        private List<ColumnInterface> CachedColumns = new();
        /// <summary>
        /// Label for the next refresh; ConsumeNextRefreshSource copies it into CurrentRefreshSource
        /// and resets it to "tick".
        /// </summary>
        private string NextRefreshSource = "tick";
        private string CurrentRefreshSource = "tick";
        /// <summary>
        /// These mirror the values returned by the most recent BeginCoordinatedRefresh; a
        /// generation of 0 means no refresh is active, and CompleteRefresh or
        /// CancelSupersededRefresh put them back to these defaults.
        /// </summary>
        private string ActiveRefreshQueryHash = "";
        private bool ActiveRefreshShouldExecuteQuery = true;
        private long ActiveRefreshGeneration = 0;
        private bool ActiveRefreshAdoptedQuery = false;
        /// <summary>
        /// Set when BeforeRefresh could not commit a pending cell edit; the refresh methods then
        /// only reset IsRefreshing and report it.
        /// </summary>
        private bool ActiveRefreshBlockedByEdit = false;

        /// <summary>
        /// Shared by every instance: one state per object id, guarded by this lock, so views of the
        /// same object coordinate their queries.
        /// </summary>
        private static readonly object RefreshCoordinatorLock = new();
        private static readonly Dictionary<string, MetricsTableRefreshState> RefreshCoordinator = new();
        /// <summary>
        /// Rows received but not yet handed to the UI thread; AppendData drains it into a local
        /// list before dispatching.
        /// </summary>
        private readonly List<RowInterface> BufferRows = new();

        public MetricsTableObjectView(DatabaseService databaseSv, MetricsObject metricsObject,
            bool showEditor) : base(databaseSv, metricsObject)
        {
            SetResourceReference(StyleProperty, typeof(FlowCanvasItem));
            ShouldShowEditorOnLoad = showEditor;
            var dateTableController =
                new MetricsTableDataController(databaseSv, Setting, metricsObject);

            SetContent(dateTableController);
            IsConnectorEnabled = false;
            // Show query editor popup
            dateTableController.EditPopup.Opened += (o, e) =>
            {
                Setting.IsEditing = true;
            };
            // Hide query editor popup
            dateTableController.EditPopup.Closed += (o, e) =>
            {
                Setting.IsEditing = false;
            };
            // Refresh data
            dateTableController.EditPopup.Closed += (o, e) =>
            {
                var canvas = GetCanvas();
                canvas?.Deselect(this);
                // Ignore unless the default event type is set
                if (Setting.EventType != default(MetricsEventType)) return;
                // Primes TickTackCounter with RefreshRate before calling TickTack, the same
                // sequence ObjectControllerOnLoaded uses when no cached data exists.
                Setting.TickTackCounter = Setting.RefreshRate;
                TickTack();
            };

            dateTableController.RefreshBtn.Click += (o, e) =>
            {
                // Event-driven tables refresh only through OnEvent, so a button press here only
                // shows a notice.
                if (Setting.EventType == MetricsEventType.Event)
                {
                    Alert.Show("Refresh on Event only", "Info");
                    return;
                }
                // Ignored while a refresh is in progress; IsRefreshing is cleared by
                // CompleteRefresh, CancelSupersededRefresh or the blocked-by-edit path.
                if (Setting.IsRefreshing) return;
                UpdateStatus(Localizer.Localized("Loading_dots"));
                SetNextRefreshSource("manual");
                // BeforeRefresh stays on the UI thread because it reads editor text and touches
                // the table; only RefreshAsync moves to the thread pool, after IsRefreshing is set
                // so further clicks are ignored.
                BeforeRefresh();
                Setting.IsRefreshing = true;
                Task.Run(() =>
                {
                    RefreshAsync();
                });
            };

            dateTableController.Loaded += (o, e) =>
            {
                if (ShouldShowEditorOnLoad)
                {
                    ShouldShowEditorOnLoad = false;
                    dateTableController.ShowEditing();
                }
            };
        }

        internal override bool IsDatabaseConsumer => true;

        protected override void ApplyDatabaseService(DatabaseService databaseSv)
        {
            base.ApplyDatabaseService(databaseSv);
            // Keeps the controller's database service in step with the view's after a change.
            if (Content is MetricsTableDataController controller)
            {
                controller.UpdateDatabaseService(databaseSv);
            }
        }

        #region Load data from meta data

        public override void SetObjectData(Dictionary<string, Object> data)
        {
            base.SetObjectData(data);
            // refresh_rate is parsed from its string form, so numbers and numeric strings both
            // work; a missing or unparseable value falls back to 3, and the event type is then
            // derived from event_type together with that rate.
            if (data.ContainsKey("refresh_rate") && int.TryParse(data["refresh_rate"].ToString(), out var refreshRate))
            {
                Setting.RefreshRate = refreshRate;
            }
            else
            {
                Setting.RefreshRate = 3;
            }
            string? eventType = data.ContainsKey("event_type") ? data["event_type"]?.ToString() : null;
            Setting.EventType = eventType.ToMetricsEventType(Setting.RefreshRate);

            // The Setting values above are applied even when this returns early for a missing
            // controller or empty data.
            if (Content == null ||
                Content is not MetricsTableDataController controller ||
                data.Count == 0)
                return;

            var query = data.ContainsKey("query") ? (string)data["query"] : "";
            controller.LabelTb.Text = data.ContainsKey("label") ? (string)data["label"] : "";
            controller.EditorController.QueryEditor.Text = query;
            // Combo selection and cached display wait until the controls have loaded; each handler
            // removes itself when it runs.
            controller.EventTypeCbb.Loaded += EventTypeLoaded;
            controller.Loaded += ObjectControllerOnLoaded;
        }

        private void ObjectControllerOnLoaded(object sender, EventArgs e)
        {
            if (sender is MetricsTableDataController mc)
            {
                mc.Loaded -= ObjectControllerOnLoaded;
            }

            // Don't wait for tickTack default is updated right way
            Setting.TickTackCounter = Setting.RefreshRate;

            // Without a cached result this takes the tick path, with the counter already primed.
            if (CachedColumns.Count == 0 && CachedRows.Count == 0)
            {
                SetNextRefreshSource("tick");
                TickTack();
                return;
            }

            if (sender is not MetricsTableDataController controller) return;

            Setting.Query = controller.EditorController.QueryEditor.Text;
            controller.Table.Query = Setting.Query;
            // fromCache makes ShouldExecuteQuery false, so no query is queued, yet this view still
            // claims ownership and supersedes another view's refresh; with nothing running or
            // adopted it also marks QueryRunning false, so an in-flight result for this object is
            // dropped by TryConsumeQueryResult.
            var refreshState = BeginCoordinatedRefresh(Setting.Query, fromCache: true);
            var generation = refreshState.Generation;

            CurrentRefreshSource = "cache";
            Setting.IsRefreshing = true;
            controller.Table.CleanUpData();
            controller.Table.AppendData(CachedColumns, CachedRows);
            controller.ShowResult();
            // The callback may run after a newer refresh has started, so the generation is
            // rechecked before the status is updated and the refresh completed.
            controller.Table.FinishLoadingData(() =>
            {
                if (!IsCurrentRefreshGeneration(generation)) return;
                var finalRowsCount = controller.Table.ResRows.Count;
                UpdateStatus(RowsCountStatus(finalRowsCount));
                controller.ShowResult();
                CompleteRefresh(
                    generation,
                    "success",
                    finalRowsCount,
                    controller.Table.ResColumns.Count,
                    "cache");
            });
        }

        private void EventTypeLoaded(object sender, RoutedEventArgs e)
        {
            if (Content is not MetricsTableDataController controller)
                return;

            controller.EventTypeCbb.Loaded -= EventTypeLoaded;
            // Maps the setting to the combo box data context: Event to "-1", None to "-2", and any
            // interval to its rate, e.g. a RefreshRate of 3 selects "3".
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

        public override Dictionary<string, Object> GetObjectData()
        {
            var object_data = base.GetObjectData();

            // These keys match the ones SetObjectData reads, so saved data loads back into the
            // same label, query, rate and event type.
            if (Content is MetricsTableDataController controller)
            {
                object_data.Add("type", "data_table");
                object_data.Add("label", controller.LabelTb.Text);
                object_data.Add("query", controller.EditorController.QueryEditor.Text);
                object_data.Add("refresh_rate", Setting.RefreshRate);
                object_data.Add("event_type", Setting.EventType.ToMetricsEventString());
            }

            return object_data;
        }

        #endregion

        #region Query and Refresh

        public override void AppendData(QueryResultInterface? res)
        {
            // Uses the generation active now; with no active refresh it is 0 and the data is
            // ignored.
            AppendData(ActiveRefreshGeneration, res);
        }

        private void AppendData(long generation, QueryResultInterface? res)
        {
            // Stale generations are dropped before buffering so their rows never mix with the
            // current result.
            if (!IsCurrentRefreshGeneration(generation)) return;

            if (res != null)
            {
                BufferRows.AddRange(res.Rows);
            }
            // The rows are copied to a local list and the buffer cleared, so the dispatched work
            // owns its snapshot while the buffer can take the next batch.
            List<RowInterface> rows = new List<RowInterface>();
            rows.AddRange(BufferRows);
            BufferRows.Clear();
            // Called from work queued on the database service, which may run off the UI thread, so
            // UI work is posted to the dispatcher; the generation is checked again there because
            // another refresh can start in between.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!IsCurrentRefreshGeneration(generation)) return;
                if (rows.Count > 0)
                {
                    RowUpdate.RestoreUpdateToRows(rows);
                }
                var content = Content;

                if (content is not MetricsTableDataController tableDataController)
                {
                    CompleteRefresh(generation, "skipped", rows.Count, res?.Columns.Count ?? 0, "missing_content");
                    return;
                }
                tableDataController.MessageTbl.Text = res?.Message ?? "";
                // Success needs a result with the default status and at least one column; a null
                // result, any other status or a column-less result takes the error branch, which
                // shows the message text.
                if (res != null && res.Status == default && res.Columns.Count > 0)
                {
                    var columns = res.Columns;
                    // The shown result is also cached so a reload can restore it without querying.
                    AppendCachedData(columns, rows);
                    tableDataController.Table.CleanUpData();
                    tableDataController.Table.AppendData(columns, rows);
                    tableDataController.ShowResult();
                    tableDataController.Table.FinishLoadingData(() =>
                    {
                        if (!IsCurrentRefreshGeneration(generation)) return;
                        RowUpdate.LoadMetaForCache();
                        var finalRowsCount = tableDataController.Table.ResRows.Count;
                        UpdateStatus(RowsCountStatus(finalRowsCount));
                        tableDataController.ShowResult();
                        CompleteRefresh(
                            generation,
                            "success",
                            finalRowsCount,
                            tableDataController.Table.ResColumns.Count,
                            "query_result");
                    });
                }
                else
                {
                    tableDataController.ShowMessage(true);
                    UpdateStatus("Error");
                    CompleteRefresh(
                        generation,
                        "error",
                        rows.Count,
                        res?.Columns.Count ?? 0,
                        res == null ? "null_result" : "error_or_no_columns");
                }
            }));
        }

        internal override bool ShouldRefresh() => true;

        internal override void BeforeRefresh()
        {
            RefreshResolvedDatabaseService();
            // The label is consumed even when the refresh is then blocked, so the next refresh
            // goes back to "tick" unless it is set again.
            CurrentRefreshSource = ConsumeNextRefreshSource();
            ActiveRefreshBlockedByEdit = false;
            // If a pending cell edit cannot be committed, the refresh stops here without clearing
            // the cache or registering a generation; RefreshAsync and RefreshEventAsync see the
            // flag and only reset IsRefreshing.
            if (Content is MetricsTableDataController editController &&
                !editController.Table.CommitEdit())
            {
                ActiveRefreshBlockedByEdit = true;
                return;
            }
            CachedRows.Clear();
            CachedColumns.Clear();
            if (Content is not MetricsTableDataController controller) return;
            // Cache column sizes and widths
            controller.Table.CacheColumnSizesAndWidths();
            // Queued appends from the previous result are cancelled and the table is flagged as
            // awaiting replacement until CompleteRefresh or CancelSupersededRefresh clears the
            // flag.
            controller.Table.CancelPendingAppendQueue();
            controller.Table.IsDataReplacementPending = true;
            Setting.Query = controller.EditorController.QueryEditor.Text;
            controller.Table.Query = Setting.Query;
            RowUpdate.ClearCache();
            // Registered after the query text is captured, since the hash is computed from that
            // text and the database fingerprint.
            BeginCoordinatedRefresh(Setting.Query, fromCache: false);
            controller.MessageTbl.Text = string.IsNullOrWhiteSpace(Setting.Query)
                ? Localizer.Localized("NO_DATA")
                : Localizer.Localized("Loading_dots");
        }

        internal override void ShowStatus(string status)
        {
            if (Content is not MetricsTableDataController controller) return;
            controller.StatusTbl.Text = status;
        }

        internal override void UpdateMessage(string message, bool ignoreEditing = false)
        {
            if (Content is not MetricsTableDataController controller) return;

            // The text depends only on RefreshRate: -1 shows the waiting-for-events text, any
            // other rate the no-data text.
            controller.MessageTbl.Text = Setting.RefreshRate == -1 ? Localizer.Localized("Waiting_for_events_dots") : Localizer.Localized("NO_DATA");
        }

        internal override void RefreshAsync()
        {
            // Runs on the thread pool, so UI updates go through Dispatcher.Invoke.
            if (ActiveRefreshBlockedByEdit)
            {
                Dispatcher.Invoke(() =>
                {
                    Setting.IsRefreshing = false;
                    UpdateStatus(Localizer.Localized("Cant_edit_this_row"));
                });
                return;
            }
            // An empty query completes at once as skipped, which releases the coordinator state
            // and resets IsRefreshing.
            if (string.IsNullOrWhiteSpace(Setting.Query))
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateStatus("");
                });
                CompleteRefresh(ActiveRefreshGeneration, "skipped", 0, 0, "empty_query");
                return;
            }
            // An adopted query is already running for this object id and its result reaches this
            // view through TryConsumeQueryResult, so nothing is queued here.
            if (ActiveRefreshAdoptedQuery || !ActiveRefreshShouldExecuteQuery) return;
            ExecuteMetricsTableQuery(Setting.Query, ActiveRefreshGeneration, ActiveRefreshQueryHash);
        }

        #endregion

        internal override void OnEvent(Dictionary<string, object> variables)
        {
            // Handled only for the Event type, and not while the editor is open or a refresh is
            // running.
            if (Setting.EventType != MetricsEventType.Event) return;
            if (Setting.IsEditing) return;
            // If processing do nothing
            if (Setting.IsRefreshing) return;

            UpdateStatus(Localizer.Localized("Loading_dots"));
            SetNextRefreshSource("event");
            BeforeRefresh();
            Setting.IsRefreshing = true;
            Task.Run(() =>
            {
                RefreshEventAsync(variables);
                // Reset once RefreshEventAsync returns, which is when the query has been queued or
                // skipped, not when its result arrives.
                Setting.TickTackCounter = 0;
            });
        }

        internal override void RefreshEventAsync(Dictionary<string, object> variables)
        {
            if (ActiveRefreshBlockedByEdit)
            {
                Dispatcher.Invoke(() =>
                {
                    Setting.IsRefreshing = false;
                    UpdateStatus(Localizer.Localized("Cant_edit_this_row"));
                });
                return;
            }
            // The type may have changed since OnEvent checked it, so it is checked again here.
            if (Setting.EventType != MetricsEventType.Event)
            {
                CompleteRefresh(ActiveRefreshGeneration, "skipped", 0, 0, "event_type_changed");
                return;
            }
            if (!TryGetActiveDatabaseService(out var activeDatabaseSv, out var errorMessage) ||
                activeDatabaseSv is null)
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateMessage(errorMessage, true);
                    UpdateStatus("Error");
                });
                CompleteRefresh(ActiveRefreshGeneration, "skipped", 0, 0, errorMessage);
                return;
            }
            var executed = false;
            // Invoke is synchronous, so executed is already set when it is read below.
            Dispatcher.Invoke(() =>
            {
                var tmpQuery = Setting.Query;

                var tmpTokenizer = new QueryParamsTokenizer(tmpQuery, true);
                // Matching with value $param|$schema.param|$schema.table.param
                var variablesMatching =
                    tmpTokenizer.GetVariables("\\$[\\w.]+");
                if (variablesMatching.Count > 0)
                {
                    // Matches are handled from last to first, so replacing a later one cannot
                    // shift the Start of one not yet processed; e.g. in "a=$x and b=$yy", $yy is
                    // replaced first and $x keeps its offset.
                    for (var i = variablesMatching.Count - 1; i >= 0; i--)
                    {
                        var variable = variablesMatching[i];
                        // A variable missing from the event data, or holding null, becomes an
                        // empty string.
                        variable.Value = variables.ContainsKey(variable.Name)
                            ? variables[variable.Name]?.ToString() ?? ""
                            : "";
                        tmpQuery = tmpQuery.Replace(variable.Start, variable.Length, variable.Value);
                    }
                }

                // If substitution leaves nothing, executed stays false and the refresh completes
                // as skipped below.
                if (string.IsNullOrWhiteSpace(tmpQuery))
                {
                    return;
                }

                executed = true;
                // An adopted refresh still counts as executed, so no skipped completion is issued;
                // the adopted result completes it.
                if (ActiveRefreshAdoptedQuery || !ActiveRefreshShouldExecuteQuery) return;
                ExecuteMetricsTableQuery(tmpQuery, ActiveRefreshGeneration, ActiveRefreshQueryHash);
            });
            if (!executed)
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateStatus("");
                });
                CompleteRefresh(ActiveRefreshGeneration, "skipped", 0, 0, "empty_event_query");
            }
        }

        #region Util

        /// <summary>
        /// Columns are replaced while rows are appended to any already cached since BeforeRefresh
        /// cleared them.
        /// </summary>
        private void AppendCachedData(List<ColumnInterface> columns, List<RowInterface> rows)
        {
            CachedColumns.Clear();
            CachedColumns.AddRange(columns);
            CachedRows.AddRange(rows);
        }

        internal override void ShowObjectViewContextMenu(object sender, MouseButtonEventArgs e)
        {
            // Right-clicks inside the data grid do not open the object's menu.
            if (e.OriginalSource is DependencyObject originalSource &&
                ViewUtils.VisualUpwardSearch<DataGrid>(originalSource) is not null)
            {
                return;
            }

            base.ShowObjectViewContextMenu(sender, e);
        }

        private void SetNextRefreshSource(string source)
        {
            NextRefreshSource = string.IsNullOrWhiteSpace(source) ? "tick" : source;
        }

        /// <summary>
        /// The label applies to one refresh only: reading it resets it to "tick", and a blank value
        /// also reads as "tick".
        /// </summary>
        private string ConsumeNextRefreshSource()
        {
            var source = string.IsNullOrWhiteSpace(NextRefreshSource) ? "tick" : NextRefreshSource;
            NextRefreshSource = "tick";
            return source;
        }

        /// <summary>
        /// Mixes each UTF-16 char into a 64-bit value by XOR then multiplication with the prime,
        /// and formats it as 16 zero-padded lowercase hex digits; callers always pass the database
        /// fingerprint, a newline and the query, so the same query on another service gets another
        /// hash.
        /// </summary>
        private static string BuildQueryHash(string value)
        {
            if (string.IsNullOrEmpty(value)) return "0000000000000000";
            const ulong offset = 14695981039346656037;
            const ulong prime = 1099511628211;
            var hash = offset;
            foreach (var ch in value)
            {
                hash ^= ch;
                hash *= prime;
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns "1 row" for 1 and "N rows" otherwise, e.g. 0 gives "0 rows".
        /// </summary>
        private static string RowsCountStatus(int rowsCount) =>
            rowsCount == 1 ? $"{rowsCount} row" : $"{rowsCount} rows";

        /// <summary>
        /// The coordinator key: the metrics object's ID when present, else the view's ID, else
        /// InstanceId, so views sharing an object ID share one refresh state.
        /// </summary>
        private string RefreshObjectId()
        {
            var objectId = MObject?.ID;
            if (!string.IsNullOrWhiteSpace(objectId)) return objectId;
            var viewId = ID;
            if (!string.IsNullOrWhiteSpace(viewId)) return viewId;
            return InstanceId ?? "";
        }

        /// <summary>
        /// Starts a new generation for the object id and records this view as owner; a query is
        /// adopted rather than run again when one with the same hash is still running, whichever
        /// view started it.
        /// </summary>
        private RefreshBeginResult BeginCoordinatedRefresh(string query, bool fromCache)
        {
            var objectId = RefreshObjectId();
            var queryHash = BuildQueryHash(ActiveDatabaseServiceFingerprint() + "\n" + query);
            var shouldExecuteQuery = !fromCache && !string.IsNullOrWhiteSpace(query);
            var result = new RefreshBeginResult
            {
                QueryHash = queryHash,
                ShouldExecuteQuery = shouldExecuteQuery
            };

            lock (RefreshCoordinatorLock)
            {
                if (!RefreshCoordinator.TryGetValue(objectId, out var state))
                {
                    state = new MetricsTableRefreshState();
                    RefreshCoordinator[objectId] = state;
                }

                // A different live view holding the state has its refresh cancelled once the lock
                // is released.
                if (state.Owner != null &&
                    state.Owner.TryGetTarget(out var previousOwner) &&
                    previousOwner != this)
                {
                    result.SupersededOwner = previousOwner;
                    result.SupersededGeneration = state.Generation;
                }

                // Example: view A starts hash H and QueryRunning is true; view B begins with H
                // before the result returns, so B adopts, QueryRunning stays true, and
                // TryConsumeQueryResult hands the result to B with B's generation.
                result.AdoptedQuery = shouldExecuteQuery &&
                                      state.QueryRunning &&
                                      state.QueryHash == queryHash;
                result.ShouldExecuteQuery = shouldExecuteQuery && !result.AdoptedQuery;

                // Generation only grows per object id, starting at 1, so 0 never names a live
                // refresh.
                state.Generation += 1;
                state.OwnerInstanceId = InstanceId;
                state.Owner = new WeakReference<MetricsTableObjectView>(this);
                state.QueryHash = queryHash;
                state.Query = query;
                if (result.ShouldExecuteQuery)
                {
                    state.QueryRunning = true;
                }
                else if (!result.AdoptedQuery)
                {
                    // A refresh that neither runs nor adopts marks nothing running, so a result
                    // still in flight is dropped when it arrives.
                    state.QueryRunning = false;
                }
                result.Generation = state.Generation;
            }

            ActiveRefreshGeneration = result.Generation;
            ActiveRefreshQueryHash = queryHash;
            ActiveRefreshShouldExecuteQuery = result.ShouldExecuteQuery;
            ActiveRefreshAdoptedQuery = result.AdoptedQuery;

            // Called outside the lock; the target re-posts itself to its own dispatcher.
            if (result.SupersededOwner != null)
            {
                result.SupersededOwner.CancelSupersededRefresh(
                    result.SupersededGeneration,
                    result.Generation,
                    objectId);
            }

            return result;
        }

        private bool IsCurrentRefreshGeneration(long generation)
        {
            // Valid only when it is the latest generation for the object and this instance still
            // owns it; 0 or below is never current.
            if (generation <= 0) return false;
            var objectId = RefreshObjectId();
            lock (RefreshCoordinatorLock)
            {
                return RefreshCoordinator.TryGetValue(objectId, out var state) &&
                       state.Generation == generation &&
                       state.OwnerInstanceId == InstanceId;
            }
        }

        /// <summary>
        /// Returns 0 when no state exists for the object id.
        /// </summary>
        private long CurrentCoordinatorGeneration()
        {
            var objectId = RefreshObjectId();
            lock (RefreshCoordinatorLock)
            {
                return RefreshCoordinator.TryGetValue(objectId, out var state) ? state.Generation : 0;
            }
        }

        /// <summary>
        /// Clears ownership only if this instance still holds this generation, leaving a newer
        /// owner's state untouched; Generation is kept so later refreshes keep counting up.
        /// </summary>
        private void ReleaseCoordinatorRefresh(long generation)
        {
            var objectId = RefreshObjectId();
            lock (RefreshCoordinatorLock)
            {
                if (!RefreshCoordinator.TryGetValue(objectId, out var state) ||
                    state.Generation != generation ||
                    state.OwnerInstanceId != InstanceId)
                {
                    return;
                }
                state.OwnerInstanceId = "";
                state.Owner = null;
                state.QueryRunning = false;
                state.QueryHash = "";
                state.Query = "";
            }
        }

        private void ExecuteMetricsTableQuery(string query, long generation, string queryHash)
        {
            // The id is taken before queuing so the queued work looks up the same coordinator
            // entry.
            var objectId = RefreshObjectId();
            if (!TryGetActiveDatabaseService(out var databaseSv, out var error) || databaseSv == null)
            {
                FailRefreshForDatabaseService(error);
                CompleteRefresh(generation, "skipped", 0, 0, error);
                return;
            }

            databaseSv.Queue.Enqueue(() =>
            {
                var queryParams = new QueryParams(query, QueryType.Data, "")
                {
                    UseCompactRows = true
                };
                var res = databaseSv.ExecuteQuery(queryParams);
                // The result goes to whichever view owns the object id when it arrives, with that
                // owner's current generation, and only if the hash still matches and a query is
                // marked running; otherwise it is discarded.
                if (!TryConsumeQueryResult(objectId, queryHash, out var owner, out var resultGeneration)) return;
                // Owner is null when no view is recorded or the weak target was collected.
                if (owner is null) return;
                owner.AppendData(resultGeneration, res);
            });
        }

        /// <summary>
        /// Under the lock, marks the query as no longer running, so only the first caller consumes
        /// a result.
        /// </summary>
        private static bool TryConsumeQueryResult(string objectId, string queryHash,
            out MetricsTableObjectView? owner, out long generation)
        {
            owner = null;
            generation = 0;
            lock (RefreshCoordinatorLock)
            {
                if (!RefreshCoordinator.TryGetValue(objectId, out var state) ||
                    !state.QueryRunning ||
                    state.QueryHash != queryHash)
                {
                    return false;
                }
                state.QueryRunning = false;
                generation = state.Generation;
                if (state.Owner != null)
                {
                    state.Owner.TryGetTarget(out owner);
                }
                return true;
            }
        }

        private void CancelSupersededRefresh(long generation, long supersededByGeneration, string objectId)
        {
            // Can be reached from another thread through BeginCoordinatedRefresh, so it re-posts
            // itself to this view's dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    CancelSupersededRefresh(generation, supersededByGeneration, objectId);
                }));
                return;
            }
            // Acts only if this view is still on the superseded generation, leaving a later
            // refresh of its own alone; the coordinator entry is not released because the new
            // owner holds it.
            if (generation <= 0 || ActiveRefreshGeneration != generation) return;
            if (Content is MetricsTableDataController controller)
            {
                controller.Table.CancelPendingAppendQueue();
                controller.Table.IsDataReplacementPending = false;
            }
            BufferRows.Clear();
            Setting.TickTackCounter = 0;
            Setting.IsRefreshing = false;
            ActiveRefreshGeneration = 0;
            ActiveRefreshShouldExecuteQuery = true;
            ActiveRefreshAdoptedQuery = false;
        }

        private void CompleteRefresh(long generation, string result, int rowsCount, int columnsCount, string reason)
        {
            // Callers include RefreshAsync on the thread pool, so it re-posts itself to the UI
            // thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    CompleteRefresh(generation, result, rowsCount, columnsCount, reason);
                }));
                return;
            }
            // Stale completions are ignored, so a superseded refresh cannot clear the flags of the
            // current one.
            if (!IsCurrentRefreshGeneration(generation)) return;
            Setting.TickTackCounter = 0;
            Setting.IsRefreshing = false;
            if (Content is MetricsTableDataController dataController)
            {
                dataController.Table.IsDataReplacementPending = false;
            }
            ReleaseCoordinatorRefresh(generation);
            ActiveRefreshGeneration = 0;
            ActiveRefreshShouldExecuteQuery = true;
            ActiveRefreshAdoptedQuery = false;
        }

        /// <summary>
        /// Per-object-id state in the static coordinator; Owner is a weak reference so the
        /// coordinator does not keep a removed view alive, while OwnerInstanceId identifies the
        /// owner for generation checks.
        /// </summary>
        private sealed class MetricsTableRefreshState
        {
            public long Generation = 0;
            public WeakReference<MetricsTableObjectView>? Owner = null;
            public bool QueryRunning = false;
            public string OwnerInstanceId = "";
            public string QueryHash = "";
            public string Query = "";
        }

        /// <summary>
        /// Outcome of BeginCoordinatedRefresh, copied into the ActiveRefresh fields; the superseded
        /// owner and generation are filled only when another live view held the state.
        /// </summary>
        private sealed class RefreshBeginResult
        {
            public long Generation = 0;
            public string QueryHash = "";
            public bool ShouldExecuteQuery = false;
            public bool AdoptedQuery = false;
            public MetricsTableObjectView? SupersededOwner = null;
            public long SupersededGeneration = 0;
        }

        #endregion
    }
}
