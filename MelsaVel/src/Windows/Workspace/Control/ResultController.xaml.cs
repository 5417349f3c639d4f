/*
 * Runs a list of queries through the database service, streams the last query's rows into a grid,
 * and gathers a message for each query. It also offers find-and-replace over the loaded rows,
 * exports rows or chart images, and draws line, bar or pie charts from the grid's columns. Each
 * run started by StreamItemAsync or StartSqlServerResultStream, and each CleanUp, takes a new
 * QuerySessionGeneration; callbacks capture it and drop their work once it has moved on. Batches
 * pass from AppendData through QueryResultBufferState into the grid's append queue. When the last
 * queued batch ends, CompleteQueryOnUi finishes on the UI thread: it writes messages, counters and
 * timings, raises Queried and settles the run. Chart options are kept in fields so LoadChart can
 * redraw, and BuildOptions and ApplyOptions persist them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.WPF;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using RectangleGeometry = LiveChartsCore.SkiaSharpView.Drawing.Geometries.RectangleGeometry;
using Microsoft.Win32;
using SkiaSharp;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Models;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class ResultController : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Handed to RowUpdate and TableData in the constructor; its Queue receives each query
        /// execution and metadata load requested by this control.
        /// </summary>
        public readonly DatabaseService DatabaseSv;
        /// <summary>
        /// StreamItemAsync reads this once per run as the object that records finished results and
        /// errors and is settled; IsError also reads its error flag.
        /// </summary>
        public QueryExecutor Executor;
        public SQLItem Item;
        /// <summary>
        /// Grid that shows the rows, created with query-result row numbering and added to
        /// DataContent in the constructor; rows, columns, selection and rendered counts are read
        /// back from it.
        /// </summary>
        public readonly TableContentV4 TableData;
        /// <summary>
        /// Passed as UseCompactRows only for the last query of a run, the one whose rows reach the
        /// grid.
        /// </summary>
        private const bool UsesCompactQueryRows = true;
        /// <summary>
        /// Set from outside; used as the number in result messages and, one-based, to pick the
        /// query for chart export, while CurrentQueryIndex tracks the query being executed.
        /// </summary>
        public int QueryIndex;
        /// <summary>
        /// Incremented by each run start and by CleanUp; callbacks compare their captured copy
        /// through IsCurrentQuerySession and quit once it differs.
        /// </summary>
        private long QuerySessionGeneration;
        /// <summary>
        /// Set when a run starts; StartStreamingData returns early once it is true, so the queries
        /// stream only on the first successful start.
        /// </summary>
        private bool IsDataFetched;
        /// <summary>
        /// True after a find with a non-empty keyword; Replace and ReplaceAll run a find first
        /// while it is false.
        /// </summary>
        private bool IsFinding;
        /// <summary>
        /// Debounce source for search-as-you-type; each change replaces it, and ClearRunningSource
        /// cancels and disposes it.
        /// </summary>
        private CancellationTokenSource ResultSearchSource;
        /// <summary>
        /// One-based number of the query being handled; UpdateCounter uses it to check the
        /// auto-limit flag and error events use it to look up the query.
        /// </summary>
        private int CurrentQueryIndex;
        /// <summary>
        /// Set when search input changes while rows are still loading;
        /// CompleteDeferredResultActions runs the postponed find and clears it.
        /// </summary>
        private bool ShouldFindOnComplete;
        /// <summary>
        /// True from run start until the result completes or fails; while it is set, search changes
        /// are postponed instead of debounced.
        /// </summary>
        private bool IsDataFetching;
        public bool IsExecutorLoaded;
        /// <summary>
        /// 0 until CleanUp runs, then 1; it is swapped with Interlocked so cleanup runs once and
        /// read through IsCleanedUp from any thread.
        /// </summary>
        private int CleanUpState;
        /// <summary>
        /// When true, UpdateHeightOnAppendMode resizes the containers to fit the rendered rows
        /// after each completion.
        /// </summary>
        public bool IsAppendMode;
        /// <summary>
        /// Unix milliseconds the waiting text counts from, or -1 once stopped; UpdateTimerStatus
        /// shows elapsed time only while it is positive.
        /// </summary>
        private double StartTime;
        /// <summary>
        /// Start of the current execution; unlike StartTime it survives StopTimerIfExist, so
        /// rendering can resume the clock and the final status can show the whole duration.
        /// </summary>
        private double ExecuteStartTime;

        /// <summary>
        /// Per-run state shared by the query callback thread and the UI completion; Sync guards
        /// SchemaQueued, CompletionScheduled and AppendTail.
        /// </summary>
        private sealed class QueryResultBufferState
        {
            public readonly object Sync = new object();
            /// <summary>
            /// Set once a batch carrying columns has been queued, so later batches that carry
            /// columns but no rows are not queued again.
            /// </summary>
            public bool SchemaQueued;
            /// <summary>
            /// Makes ScheduleQueryCompletion run once per buffer even when several finished
            /// callbacks arrive.
            /// </summary>
            public bool CompletionScheduled;
            /// <summary>
            /// Task of the most recently queued batch; it starts as a completed true task, so a run
            /// that queues no batch completes at once without a failure.
            /// </summary>
            public Task<bool> AppendTail = Task.FromResult(true);
            /// <summary>
            /// Executor of the run; stays null for SQL Server streams, whose buffer is built
            /// without one, so RecordError on it does nothing there.
            /// </summary>
            public QueryExecutor Run;
            /// <summary>
            /// Settles the run when invoked; StreamItemAsync sets it for the rendering query and
            /// every completion path calls it with a null check, so a buffer without it settles
            /// nothing.
            /// </summary>
            public Action Settle;
            /// <summary>
            /// Grid selection captured before the grid is cleared;
            /// RestoreQueryResultSelectionAnchor applies it once and then clears it.
            /// </summary>
            public TableContentV4SelectionAnchor? SelectionAnchor;
        }

        /// <summary>
        /// Bridges result batches pushed from outside into this control and reports through
        /// Completion when the resulting load has ended. Receive forwards each batch to the
        /// receiver delegate until Complete swaps it to null, after which later batches are
        /// dropped. Completion is set when the owner raises Queried, when an error event arrives
        /// whose source cannot be revealed, or when Complete is called directly.
        /// </summary>
        internal sealed class SqlServerResultStream
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiters of Completion from running inline
            /// inside Complete, which can be reached from the Queried event raised on the UI
            /// thread.
            /// </summary>
            private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            private ResultDelegate receiver;
            private ResultController view;

            internal SqlServerResultStream(ResultController view, ResultDelegate receiver)
            {
                this.view = view;
                this.receiver = receiver;
                // Subscribing ties the end of the stream to the owner's query completion; Complete
                // removes both handlers.
                view.Queried += OnCompleted;
                view.OnResultError += OnError;
            }

            internal Task Completion => completion.Task;

            /// <summary>
            /// Volatile.Read pairs with the Interlocked.Exchange in Complete, so a batch arriving
            /// after completion reads null and is ignored.
            /// </summary>
            internal void Receive(bool finished, QueryResultInterface result)
                => Volatile.Read(ref receiver)?.Invoke(finished, result);

            private void OnCompleted(object sender, EventArgs args) => Complete();

            /// <summary>
            /// Only errors raised with CanRevealSource false end the stream; CompleteQueryOnUi
            /// passes false for append-queue failures, while ordinary query errors leave it open
            /// until Queried.
            /// </summary>
            private void OnError(object sender, QueryResultErrorEventArgs args)
            {
                if (!args.CanRevealSource) Complete();
            }

            /// <summary>
            /// Repeat calls do nothing more: the exchange leaves receiver null, unsubscribing runs
            /// only while view is still set, and TrySetResult ignores a second result.
            /// </summary>
            internal void Complete()
            {
                var value = Interlocked.Exchange(ref receiver, null);
                if (view != null)
                {
                    view.Queried -= OnCompleted;
                    view.OnResultError -= OnError;
                    view = null;
                }
                completion.TrySetResult(true);
            }
        }

        /// <summary>
        /// Current pushed-result stream, if any; starting a new one or cleaning up completes the
        /// old one first.
        /// </summary>
        private SqlServerResultStream sqlServerResultStream;
        /// <summary>
        /// First line of the current batch, kept at least 1; it is written into batch error
        /// messages.
        /// </summary>
        private int sqlServerBatchStartLine = 1;
        /// <summary>
        /// Set when a batch result fails; UpdateCounter then shows only the Error resource instead
        /// of row counts.
        /// </summary>
        private bool sqlServerBatchFailed;
        /// <summary>
        /// Result set number inside the batch, kept at least 0; written into chart data only when
        /// it is positive.
        /// </summary>
        private int sqlServerResultSetIndex;
        /// <summary>
        /// Completes and forgets the current stream so awaiters of its Completion are released;
        /// CleanUp calls this.
        /// </summary>
        internal void DetachSqlServerResultStream()
        {
            sqlServerResultStream?.Complete();
            sqlServerResultStream = null;
        }

        /// <summary>
        /// Begins a run fed from outside: each batch handed to the returned stream's Receive goes
        /// to AppendData under a fresh generation, which makes callbacks of any older run stale.
        /// The buffer gets no Run or Settle, so its completion settles nothing. After cleanup the
        /// stream is returned already completed and no state is reset.
        /// </summary>
        internal SqlServerResultStream StartSqlServerResultStream(int batchStartLine, int resultSetIndex = 0)
        {
            sqlServerResultStream?.Complete();
            sqlServerBatchStartLine = Math.Max(1, batchStartLine);
            sqlServerBatchFailed = false;
            sqlServerResultSetIndex = Math.Max(0, resultSetIndex);
            // The new generation invalidates batches still arriving for the previous run,
            // including ones from StreamItemAsync.
            var generation = Interlocked.Increment(ref QuerySessionGeneration);
            var resultBuffer = new QueryResultBufferState
            {
                SelectionAnchor = TableData.CaptureLastSelectionAnchor()
            };
            // The lambda captures generation and resultBuffer, so every batch of this stream
            // belongs to this run only.
            var stream = new SqlServerResultStream(this, (finished, result) => AppendData(generation, resultBuffer, finished, result));
            sqlServerResultStream = stream;
            if (IsCleanedUp)
            {
                stream.Complete();
                return stream;
            }
            // Same setup as an ordinary run, applied before the first batch arrives.
            IsDataFetched = true;
            IsDataFetching = true;
            RowUpdate.ClearCache();
            // Clearing the grid comes after the selection anchor was captured above, so the
            // selection can be restored after reload.
            TableData.CleanUpData();
            UpdateExportButtonState(false);
            StartTimer();
            ValueTextView.TextChanged += SearchValueTextChanged;
            FormulaCb.SelectionChanged += SearchParamChanged;
            ColumnListCb.SelectionChanged += SearchParamChanged;
            // Points at the last query in one-based terms; with three queries this gives 3, and
            // UpdateCounter then checks Queries[2] for the auto-limit note.
            CurrentQueryIndex = Queries.Count;
            TableData.IsAppendingData = true;
            // The grid query text is the last entry's FinalQuery, or empty when Queries is empty.
            TableData.Query = Queries.Count > 0 ? Queries[Queries.Count - 1].FinalQuery : "";
            return stream;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Handler shape for replace requests; Replace and ReplaceAll pass the search keyword first
        /// and the replace box's text second.
        /// </summary>
        public delegate void ResultReplaceEventHandler(string fromWord, string toWord, string column, string op, bool matchCases, bool isReplaceAll);
        public event ResultReplaceEventHandler ResultReplaceEvent;
        /// <summary>
        /// Raised on the UI thread after each query completes, including failed and non-rendering
        /// queries; SqlServerResultStream ends when it fires.
        /// </summary>
        public event EventHandler Queried;
        /// <summary>
        /// Raised for failed queries and append failures; CanRevealSource is false only for append
        /// failures.
        /// </summary>
        public event EventHandler<QueryResultErrorEventArgs> OnResultError;
        public event EventHandler ExportAllResultsRequested;
        /// <summary>
        /// Supplied by the host to report how many results exist; a value above 1 makes the export
        /// button show a menu.
        /// </summary>
        public Func<int> GetQueryResultCount { get; set; }

        public bool IsFindAndReplaceOpened { get; set; }
        private bool IsMatchCases => MatchcaseCheckbox.IsChecked.GetValueOrDefault();

        /// <summary>
        /// Restores dirty row edits onto newly loaded rows; its cache is cleared at each run start
        /// and in CleanUp.
        /// </summary>
        private readonly RowUpdateService RowUpdate = new RowUpdateService();

        /// <summary>
        /// Find always filters from CachedColumns and CachedRows and pushes the matches into the
        /// grid with ReplaceRows, so the full result stays available after any filter.
        /// </summary>
        public readonly List<ColumnInterface> CachedColumns = new List<ColumnInterface>();
        /// <summary>
        /// Filled by AppendPreparedBatch as batches reach the grid, in arrival order.
        /// </summary>
        public readonly List<RowInterface> CachedRows = new List<RowInterface>();

        /// <summary>
        /// Queries of the run; entry i is the query numbered i + 1 in messages, counters and error
        /// events.
        /// </summary>
        readonly List<AutoLimitQuery> Queries = new List<AutoLimitQuery>();
        /// <summary>
        /// Accumulated result messages, joined with newlines into ResultMessage.
        /// </summary>
        readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Ticks every 100 ms once SetupTimer has run, refreshing the elapsed-time text.
        /// </summary>
        readonly DispatcherTimer Dt = new DispatcherTimer(DispatcherPriority.Background);
        public List<ISeries> Series { get; } = new List<ISeries>();
        public ObservableCollection<ISeries> PieSeries { get; } = new ObservableCollection<ISeries>();

        /// <summary>
        /// One color per cartesian series, rebuilt by LoadSeries and reused by RefreshChartColors
        /// on theme change.
        /// </summary>
        List<ChartColorSelection> SeriesColors = new List<ChartColorSelection>();
        readonly List<ChartColorSelection> PieColors = new List<ChartColorSelection>();
        public List<Axis> XAxes { get; set; } = new List<Axis>();
        public List<Axis> YAxes { get; set; } = new List<Axis>();
        // Chart options we want to save in this object,
        // whenever we need to re-render the chart.
        List<string> ChartYColumns = new List<string> { };
        string ChartXColumn = "";
        TPChartStyle ChartStyle = TPChartStyle.Line;
        /// <summary>
        /// Color of the first series, from which the other series colors are derived; persisted by
        /// BuildOptions and chart export.
        /// </summary>
        ChartColorSelection FirstSeriesColor = ChartColorSelection.Preset(0);
        bool YAxisShowSeparators = true;
        bool XAxisShowSeparators = true;
        bool ShowYAxisValueOnTop = true;
        /// <summary>
        /// Percentage of x labels to show: 0 keeps only the first and last label, 100 labels every
        /// row.
        /// </summary>
        double XAxisLabelCounter = 100;
        double XAxisLabelRotate = 0;
        /// <summary>
        /// Optional lower bound of the y axis; when set it also determines the upper limit and
        /// forces the step.
        /// </summary>
        double? MinYAxisValue;

        #region external events
        /// <summary>
        /// Margins around the cartesian draw area, exposed through ChartBorder.
        /// </summary>
        Thickness _border = new Thickness(0);
        /// <summary>
        /// Crosshair click state used by SetupChartCrosshair: whether a drag is tracking and
        /// whether a release on the same point should hide it.
        /// </summary>
        bool IsCrosshairTracking = false;
        bool ShouldHideCrosshairOnSameClicked = false;
        LvcPoint? chartClickedPoint = default;
        #endregion

        #region styling
        /// <summary>
        /// Pie labels go outside the slices when true, otherwise to the chart center.
        /// </summary>
        bool ShowValuesOutsideChart = false;
        /// <summary>
        /// Pie values are shown as percentages of their column's total when true.
        /// </summary>
        bool CalculatePercentage = false;

        #endregion

        #region Constructor

        /// <summary>
        /// TableData is created before InitializeComponent and added to DataContent afterwards. The
        /// formula list holds a Separator between its entries; ExecuteFinding acts only on string
        /// selections, so the Separator never becomes a filter. SetColumnSource with an empty list
        /// leaves only the any-column entry selected.
        /// </summary>
        public ResultController(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            RowUpdate.DatabaseSv = databaseSv;
            TableData = new TableContentV4(databaseSv, TableContentV4RowNumbersMode.QueryResult);
            InitializeComponent();
            FormulaCb.ItemsSource = new List<object>
            {
                "Contains",
                "Not contains",
                new Separator(),
                "Has prefix",
                "Has suffix"
            };
            FormulaCb.Items.Refresh();
            FormulaCb.SelectedIndex = 0;
            SetColumnSource(new List<string>());
            TableData.Type = RowType.Unknown;
            TableData.JumpKind = GridJumpKind.Result;
            TableData.RowChanged += RowChangedHandler;
            TableData.RenderedRowsChanged += RenderedRowsChangedHandler;
            QueryCount.Text = "";
            QueryStatus.Text = "";
            DataContent.Children.Add(TableData);
            ExportButton.Click += OnExportButtonClick;
            ResultReplaceEvent += ReplaceEventHandler;
            // These handlers are the same ones CleanUp detaches.
            SetupTimer();
            SetupChart();
            MouseWheel += ResultControllerMouseWheel;
            Unloaded += ResultControllerUnloaded;
            Chart.UpdateFinished += ChartUpdateFinished;
            PieChart.OnChartPointClicked += ChartOnChartPointClicked;
            SetupChartCrosshair();
            UpdateResultFont();
        }
        #endregion

        #region Setup

        /// <summary>
        /// Also hands the item to the grid; UpdateItems may pass null when no matching table is
        /// found.
        /// </summary>
        public void SetItem(SQLItem item)
        {
            Item = item;
            TableData.Table = item;
        }
        /// <summary>
        /// Refills the column picker from the grid's result columns; the previous selection is kept
        /// when it still exists.
        /// </summary>
        public void UpdateColumnSource()
        {
            List<string> columns = TableData.ResColumns.Select(o => o.Name).ToList();
            SetColumnSource(columns);
        }
        /// <summary>
        /// Collapses the pane by setting its grid row height to 0 and expands it with Auto; opening
        /// also switches to the data tab and gives the search box keyboard focus.
        /// </summary>
        public void ShowFindAndReplacePane(bool isShowed)
        {
            FindReplaceRowDefinition.Height = isShowed
                ? GridLength.Auto
                : new GridLength(0);
            IsFindAndReplaceOpened = isShowed;
            OnPropertyChanged(nameof(IsFindAndReplaceOpened));
            if (isShowed)
            {
                ShowData();
                ValueTextView.Focus();
                Keyboard.Focus(ValueTextView);
            }
        }

        /// <summary>
        /// Tab 0 holds the grid, 1 the messages and 2 the chart, as the other members use these
        /// indexes.
        /// </summary>
        public void ShowData()
        {
            ResultTabControl.SelectedIndex = 0;
        }

        public void ShowMessage()
        {
            ResultTabControl.SelectedIndex = 1;
        }

        /// <summary>
        /// The entries are copied, so later changes to the caller's list don't affect this control.
        /// </summary>
        public void SetQueries(List<AutoLimitQuery> queries)
        {
            Queries.Clear();
            Queries.AddRange(queries);
        }

        /// <summary>
        /// Maps a one-based query number to its query; numbers outside 1 to Queries.Count, such as
        /// 0, leave the query in the event args null.
        /// </summary>
        private QueryResultErrorEventArgs CreateErrorEventArgs(
            QueryResultInterface result,
            int oneBasedQueryIndex,
            bool canRevealSource = true)
        {
            AutoLimitQuery query = null;
            var queryIndex = oneBasedQueryIndex - 1;
            if (queryIndex >= 0 && queryIndex < Queries.Count)
            {
                query = Queries[queryIndex];
            }

            return new QueryResultErrorEventArgs(result, query, canRevealSource);
        }

        /// <summary>
        /// Runs each query in Queries in order through DatabaseSv.Queue, awaiting each enqueue
        /// before queuing the next. Only the last query loads rows into the grid; earlier ones only
        /// produce messages through AppendNonRenderingData. A failed commit of a pending grid edit
        /// stops the run before anything is reset. The run records finished results and errors, and
        /// a per-iteration settled flag makes each query settle it at most once.
        /// </summary>
        public async void StreamItemAsync()
        {
            if (IsCleanedUp)
            {
                return;
            }

            if (!TableData.CommitEdit())
            {
                return;
            }
            // Captured once, so a later change to Executor does not change which run is recorded
            // and settled.
            var run = Executor;
            var generation = Interlocked.Increment(ref QuerySessionGeneration);
            sqlServerResultSetIndex = 0;
            // The selection anchor is captured before CleanUpData clears the grid so it can be
            // restored after reload.
            var resultBuffer = new QueryResultBufferState { Run = run, SelectionAnchor = TableData.CaptureLastSelectionAnchor() };
            IsDataFetched = true;
            IsDataFetching = true;
            RowUpdate.ClearCache();
            TableData.CleanUpData();
            UpdateExportButtonState(false);
            StartTimer();

            for (int i = 0; i < Queries.Count; i++)
            {
                if (IsCleanedUp)
                {
                    return;
                }
                if (!IsCurrentQuerySession(generation))
                {
                    return;
                }
                var query = Queries[i];
                var queryNumber = i + 1;
                // Per-query flags captured by the closures below: settled lets only the first
                // settle call reach run.Settle, and renderingCompletion records that settling has
                // been handed over to resultBuffer.Settle.
                int settled = 0;
                bool renderingCompletion = false;
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    try
                    {
                        if (IsCleanedUp)
                        {
                            return;
                        }
                        if (!IsCurrentQuerySession(generation))
                        {
                            return;
                        }
                        // Set inside the queued action, so the number matches the query actually
                        // executing rather than the loop position at enqueue time.
                        CurrentQueryIndex = queryNumber;
                        // With the ReturnOnError setting on, once the executor holds an error
                        // every remaining query returns here without running and the timer stops.
                        if (IsError)
                        {
                            StopTimerIfExist();
                            return;
                        }
                        // The watch scope stays open only while ExecuteQuery runs and receives a
                        // predicate that is true only while this control is alive and this run is
                        // current.
                        using (DatabaseSv.WatchQueryResponse(run, () => !IsCleanedUp && IsCurrentQuerySession(generation)))
                        {
                            // Every query but the last: finished results are recorded and turned
                            // into messages, never into rows.
                            if (queryNumber < Queries.Count)
                            {
                                DatabaseSv.ExecuteQuery(new QueryParams(query.FinalQuery, QueryType.Data, "", null, query.Syntax), (finished, result) =>
                                {
                                    if (finished) run?.Record(result);
                                    AppendNonRenderingData(generation, queryNumber, finished, result);
                                });
                            }
                            else
                            {
                                // The last query defers settling to resultBuffer.Settle, which the
                                // completion paths invoke after the grid has finished or failed;
                                // the exchange on settled keeps it from settling twice together
                                // with the finally block.
                                resultBuffer.Settle = () =>
                                {
                                    if (Interlocked.Exchange(ref settled, 1) == 0)
                                    {
                                        run?.Settle();
                                    }
                                };
                                TableData.IsAppendingData = true;
                                TableData.Query = query.FinalQuery;
                                var queryParams = new QueryParams(query.FinalQuery, QueryType.Data, "", null, query.Syntax)
                                {
                                    UseCompactRows = UsesCompactQueryRows
                                };
                                DatabaseSv.ExecuteQuery(queryParams, (finished, result) =>
                                {
                                    if (finished) run?.Record(result);
                                    AppendData(generation, resultBuffer, finished, result);
                                    // Records that a finished callback arrived while ExecuteQuery
                                    // was running, so the finally block leaves settling to the
                                    // completion path.
                                    renderingCompletion |= finished;
                                });
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A thrown query records its message on the run and goes through the same
                        // completion path as an append failure, using a faulted task so
                        // CompleteQueryOnUi shows the error and settles the run.
                        run?.RecordError(exception.Message);
                        resultBuffer.Settle = () =>
                        {
                            if (Interlocked.Exchange(ref settled, 1) == 0)
                            {
                                run?.Settle();
                            }
                        };
                        // The null result makes the error event carry no result object, only the
                        // query looked up from CurrentQueryIndex.
                        ScheduleQueryCompletion(generation, resultBuffer, Task.FromException<bool>(exception), null);
                        renderingCompletion = true;
                    }
                    finally
                    {
                        // Settles at once when no completion path took over: skipped or stale
                        // queries, non-rendering queries, or a rendering query whose finished
                        // callback had not arrived when ExecuteQuery returned.
                        if (!renderingCompletion && Interlocked.Exchange(ref settled, 1) == 0)
                        {
                            run?.Settle();
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Replaces Item with the matching entry of DatabaseSv.Tables found by Compare, which may
        /// be null. MetaLoaded is set before the metadata load is queued, so repeated calls queue
        /// it once.
        /// </summary>
        public void UpdateItems()
        {
            if (Item != null)
            {
                var detailedItem = DatabaseSv.Tables.Find(t => t.Compare(Item));
                SetItem(detailedItem);
                if (detailedItem != null && !detailedItem.MetaLoaded)
                {
                    detailedItem.MetaLoaded = true;
                    DatabaseSv.Queue.Enqueue(() => DatabaseSv.LoadTableMetaData(detailedItem));
                }
            }
            TableData.UpdateTable();
        }

        public void UndoRedoUI(IChangeObject changeObject)
        {
            TableData.UndoRedoUI(changeObject);
        }

        /// <summary>
        /// One height for the data, message and chart containers keeps all tabs the same size.
        /// </summary>
        public void SetupHeight(double value)
        {
            DataContainer.Height = value;
            MessageContainer.Height = value;
            ChartContainer.Height = value;
        }

        /// <summary>
        /// Rethemes the grid and recolors the existing chart series, axes and legends without
        /// rebuilding them.
        /// </summary>
        public void ReloadTheme()
        {
            TableData.ReloadTheme();
            RefreshChartColors();
        }
        #endregion

        #region Handle actions
        /// <summary>
        /// Builds the column picker as the columns, a Separator, then the any-column entry; with
        /// null or no columns only the any-column entry remains. When the sort setting is 1 the
        /// caller's list is sorted in place. The old selection is kept if an equal item is still
        /// present; otherwise the last item, the any-column entry, is selected.
        /// </summary>
        void SetColumnSource(List<string> columns)
        {
            object curMatchingBy = ColumnListCb.SelectedItem;
            var columnsList = new List<object>();

            if (columns == null || columns.Count == 0)
            {
                columnsList.Add(Localizer.Localized("Any_column"));
            }
            else
            {
                if (AppDelegate.AppSetting.DefaultAvancedFilterColumnSort == 1)
                {
                    columns.Sort();
                }
                columnsList.AddRange(columns);
                columnsList.Add(new Separator());
                columnsList.Add(Localizer.Localized("Any_column"));
            }
            ColumnListCb.ItemsSource = columnsList;
            ColumnListCb.Items.Refresh();
            if (curMatchingBy != null && columnsList.Contains(curMatchingBy))
            {
                int index = columnsList.IndexOf(curMatchingBy);
                ColumnListCb.SelectedIndex = index;
                return;
            }
            if (ColumnListCb.Items.Count > 0)
            {
                ColumnListCb.SelectedIndex = ColumnListCb.Items.Count - 1;
            }
        }

        /// <summary>
        /// For Status 0 the server message and the affected-row text are joined with a comma after
        /// the prefix, and with neither only the prefix is returned; exactly one affected row uses
        /// the singular resource. A null result formats index + 1, while the other cases format
        /// index as given. A failure without a message falls back to the literal text Query
        /// followed by the index.
        /// </summary>
        string ParseMessage(QueryResultInterface res, int index)
        {
            if (res == null)
            {
                return string.Format(Localizer.Localized("Result_message_null_result"), index + 1);
            }
            if (res.Status == 0)
            {
                string prefix = string.Format(Localizer.Localized("Result_message_0_part_1"), index);
                List<string> append = new List<string>();
                if (!string.IsNullOrWhiteSpace(res.Message))
                    append.Add(res.Message);
                if (res.RecordsAffected > 0)
                {
                    if (res.RecordsAffected == 1)
                    {
                        append.Add(string.Format(Localizer.Localized("Result_message_0_part_2_single"), res.RecordsAffected));
                    }
                    else
                    {
                        append.Add(string.Format(Localizer.Localized("Result_message_0_part_2"), res.RecordsAffected));
                    }
                }
                if (append.Count > 0)
                    return $"{prefix}: {string.Join(", ", append)}";

                return prefix;
            }
            if (!string.IsNullOrWhiteSpace(res.Message))
            {
                return string.Format(Localizer.Localized("Result_message_default"), index, res.Message);
            }
            return $"Query {index}";
        }

        /// <summary>
        /// Returns null when the result carries no batch messages, telling the caller to use
        /// ParseMessage, and an empty list when the result is not the last of its batch, so no
        /// message is added yet. Each message becomes one line: a row count, a server message with
        /// number, line, state and level, or plain text; error lines use the batch error template
        /// with the query number and start line.
        /// </summary>
        private static List<string> BatchMessageLines(QueryResultInterface result, int index, int startLine)
        {
            string Error(string body) => string.Format(Localizer.Localized("Result_message_batch_error"), index, startLine, body);
            if (!(result is BatchMessageQueryResultInterface batch) || batch.BatchMessages is null) return null;
            var lines = new List<string>();
            if (!batch.IsLastOfBatch) return lines;
            string prefix = string.Format(Localizer.Localized("Result_message_0_part_1"), index);
            bool serverError = false;
            foreach (var line in batch.BatchMessages)
            {
                string text;
                if (line.RecordsAffected is int n) text = string.Format(Localizer.Localized(n == 1 ? "Result_message_0_part_2_single" : "Result_message_0_part_2"), n);
                else if (line.IsServerMessage) text = $"Msg: {line.Number}, Line {line.LineNumber}, State: {line.State}, Level: {line.Level}\n{line.Text}";
                else text = line.Text;
                lines.Add(line.IsError ? Error(text) : prefix + ": " + text);
                serverError |= line.IsError;
            }
            // A failed status with no error line among the messages still adds one built from the
            // result message, and a batch whose messages give no lines still yields the prefix
            // alone.
            if (result.Status != 0 && !serverError) lines.Add(Error(result.Message ?? ""));
            else if (lines.Count == 0) lines.Add(prefix);
            return lines;
        }

        /// <summary>
        /// The volatile read lets callbacks on worker threads see the newest generation written by
        /// another thread.
        /// </summary>
        private bool IsCurrentQuerySession(long generation) =>
            generation == Volatile.Read(ref QuerySessionGeneration);

        /// <summary>
        /// Handles results of the queries before the last one, and only their finished callback. A
        /// failure raises OnResultError with the query number, the message is added, and Queried is
        /// raised synchronously on the grid's dispatcher after the session is checked again.
        /// </summary>
        void AppendNonRenderingData(
            long generation,
            int queryNumber,
            bool finished,
            QueryResultInterface res)
        {
            if (IsCleanedUp)
            {
                return;
            }
            if (!IsCurrentQuerySession(generation))
            {
                return;
            }
            if (!finished)
            {
                return;
            }
            if (res?.Status != 0) OnResultError?.Invoke(this, CreateErrorEventArgs(res, queryNumber));
            var message = ParseMessage(res, queryNumber);
            Messages.Add(message);
            TableData.Dispatcher.Invoke(() =>
            {
                if (IsCleanedUp)
                {
                    return;
                }
                if (!IsCurrentQuerySession(generation))
                {
                    return;
                }
                Queried?.Invoke(this, null);
            });
        }

        /// <summary>
        /// The plan is built per batch from the new rows before they reach the grid and applied
        /// later inside AppendPreparedBatch.
        /// </summary>
        private RowUpdateService.RestorePlan PrepareDirtyRestorePlan(List<RowInterface> rows) =>
            RowUpdate.PrepareRestorePlan(rows);

        private void ApplyDirtyRestorePlan(RowUpdateService.RestorePlan plan) =>
            RowUpdate.ApplyRestorePlan(plan);

        /// <summary>
        /// Called for each streamed batch. A batch is queued when it has rows, or when it is the
        /// first one carrying columns: a first batch with columns and no rows queues the schema,
        /// while a later batch with no rows queues nothing. The lists are copied so the queued
        /// batch keeps its own lists. The first finished callback schedules completion on the most
        /// recent append task.
        /// </summary>
        void AppendData(
            long generation,
            QueryResultBufferState resultBuffer,
            bool finished,
            QueryResultInterface res)
        {
            if (IsCleanedUp)
            {
                return;
            }
            if (!IsCurrentQuerySession(generation))
            {
                return;
            }
            Task<bool> appendTail;
            bool scheduleCompletion = false;
            // The lock keeps AppendTail, SchemaQueued and CompletionScheduled consistent when
            // batches and the finished signal arrive on different threads.
            lock (resultBuffer.Sync)
            {
                if (res != null && (res.Rows.Count > 0 || (!resultBuffer.SchemaQueued && res.Columns.Count > 0)))
                {
                    var columns = new List<ColumnInterface>(res.Columns);
                    var rows = new List<RowInterface>(res.Rows);
                    resultBuffer.SchemaQueued |= columns.Count > 0;
                    resultBuffer.AppendTail = QueuePreparedResultBatch(generation, columns, rows);
                }

                // Completion waits on the task of the most recently queued batch, read under the
                // same lock that replaced it.
                appendTail = resultBuffer.AppendTail;
                if (finished && !resultBuffer.CompletionScheduled)
                {
                    resultBuffer.CompletionScheduled = true;
                    scheduleCompletion = true;
                }
            }

            // Every finished callback flushes the grid's pending appends, even when completion was
            // already scheduled by an earlier one.
            if (finished)
            {
                TableData.ForcePendingAppendFlush();
            }

            if (!scheduleCompletion)
            {
                return;
            }

            ScheduleQueryCompletion(generation, resultBuffer, appendTail, res);
        }

        /// <summary>
        /// Prepares the rows, builds a dirty-edit restore plan and hands the batch to the grid's
        /// queue, returning that queue's task. A stale or cleaned-up session returns a completed
        /// false task; since generations only grow, CompleteQueryOnUi will then also see the
        /// session as stale and just settle.
        /// </summary>
        private Task<bool> QueuePreparedResultBatch(long generation, List<ColumnInterface> columns, List<RowInterface> rows)
        {
            if (IsCleanedUp || !IsCurrentQuerySession(generation))
            {
                return Task.FromResult(false);
            }

            // Batches with columns but no rows skip preparation.
            if (rows.Count > 0)
            {
                TableData.PrepareRows(columns, rows);
            }
            // Checked again after PrepareRows, so a run cancelled or superseded during preparation
            // queues nothing.
            if (IsCleanedUp || !IsCurrentQuerySession(generation))
            {
                return Task.FromResult(false);
            }
            var restorePlan = PrepareDirtyRestorePlan(rows);
            bool restoreApplied = false;
            void AppendPreparedBatch(List<RowInterface> batchRows, int offset, int count)
            {
                // Row restoration mutates the same UI-owned row objects the visible
                // editor is using. Keep it ordered before the batch that actually
                // materializes those rows for display.
                if (!restoreApplied)
                {
                    restoreApplied = true;
                    if (batchRows.Count > 0)
                    {
                        ApplyDirtyRestorePlan(restorePlan);
                    }
                }

                // Adds only the slice that starts at offset; with offset 100 and count 50 the rows
                // at indexes 100 to 149 are cached.
                for (int j = offset, end = offset + count; j < end; j++)
                {
                    CachedRows.Add(batchRows[j]);
                }
            }
            return TableData.EnqueuePreparedData(columns, rows, AppendPreparedBatch);
        }

        /// <summary>
        /// Waits for the append task on the default scheduler, turns its outcome into an exception
        /// or null, then posts CompleteQueryOnUi to the grid's dispatcher at Background priority. A
        /// fault gives its base exception, a cancelled task or a false result gives an
        /// InvalidOperationException, and a true result gives no failure.
        /// </summary>
        private void ScheduleQueryCompletion(
            long generation,
            QueryResultBufferState resultBuffer,
            Task<bool> appendTail,
            QueryResultInterface result)
        {
            appendTail.ContinueWith(task =>
            {
                var appendFailure = task.IsFaulted
                    ? task.Exception?.GetBaseException()
                    : (task.IsCanceled || !task.Result
                        ? new InvalidOperationException("Query-result append queue was cancelled before completion.")
                        : null);
                TableData.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => CompleteQueryOnUi(generation, resultBuffer, result, appendFailure)));
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// Finishes a run on the UI thread. A stale session only settles; an append failure shows
        /// the message tab and the error. Otherwise the message is added and one of three branches
        /// runs: null result, success or batch result with columns, or failure. The branch with
        /// columns defers its tail work to the grid's loading callback and returns; the others
        /// reach the shared tail that resizes, raises Queried, schedules the appending-flag reset
        /// and settles.
        /// </summary>
        private void CompleteQueryOnUi(
            long generation,
            QueryResultBufferState resultBuffer,
            QueryResultInterface result,
            Exception appendFailure)
        {
            if (IsCleanedUp || !IsCurrentQuerySession(generation))
            {
                resultBuffer.Settle?.Invoke();
                return;
            }

            if (appendFailure is not null)
            {
                ShowMessage();
                resultBuffer.Run?.RecordError(appendFailure.Message);
                ResultMessage.Text = appendFailure.Message;
                QueryCount.SetResourceReference(ContentControl.ContentProperty, "Error");
                StopTimerIfExist();
                IsDataFetching = false;
                // Passing canRevealSource false here is what ends a SqlServerResultStream on an
                // append failure.
                OnResultError?.Invoke(this, CreateErrorEventArgs(result, CurrentQueryIndex, canRevealSource: false));
                resultBuffer.Settle?.Invoke();
                return;
            }

            // Batch results give a list of lines; an empty list, meaning the result is not the
            // last of its batch, adds no message.
            var batchLines = BatchMessageLines(result, QueryIndex, sqlServerBatchStartLine);
            string message = batchLines == null ? ParseMessage(result, QueryIndex) : string.Join("\n", batchLines);
            if (batchLines == null || batchLines.Count > 0)
                Messages.Add(message);
            ResultMessage.Text = string.Join("\n", Messages);

            // The counter shows only the first line of the last batch line, so a server message
            // shows its Msg header without the text below it; without batch lines it shows all
            // messages.
            string counterMessage = batchLines?.Count > 0
                ? batchLines[batchLines.Count - 1].Split(new[] { '\n' })[0]
                : ResultMessage.Text;

            // A null result keeps the data tab and puts all messages into the counter.
            if (result == null)
            {
                ShowData();
                QueryCount.Text = ResultMessage.Text;
                StopTimerIfExist();
            }
            else if (result.Status == 0 || (batchLines != null && result.Columns.Count > 0))
            {
                // A successful result without columns, such as a statement that only affects rows,
                // shows the message tab and then still runs the common steps after this block.
                if (result.Columns.Count == 0)
                {
                    ShowMessage();
                    QueryCount.Text = counterMessage;
                    StopTimerIfExist();
                }
                else
                {
                    CachedColumns.AddRange(result.Columns);

                    // Restarts the clock from the execution start so the waiting text keeps
                    // counting while the grid renders.
                    ResumeTimerForRendering();

                    // The tail work waits for the grid to finish loading; the callback checks the
                    // session again because it can run after another run has started or cleanup
                    // has run.
                    TableData.FinishLoadingData(() =>
                    {
                        if (IsCleanedUp || !IsCurrentQuerySession(generation))
                        {
                            // A stopped or superseded session still has to settle the run.
                            resultBuffer.Settle?.Invoke();
                            return;
                        }
                        // The anchor is restored before UpdateCounter, so the selected count it
                        // shows reflects the restored selection.
                        RestoreQueryResultSelectionAnchor(resultBuffer);
                        StopTimerIfExist();
                        if (Item != null)
                        {
                            TableData.Type = Drivers.SQL.Interfaces.RowType.Data;
                            if (!Item.MetaLoaded)
                            {
                                Item.MetaLoaded = true;
                                DatabaseSv.Queue.Enqueue(() => DatabaseSv.LoadTableMetaData(Item));
                            }
                        }

                        if (result.Status != 0)
                        {
                            sqlServerBatchFailed = true;
                            ShowMessage();
                        }
                        UpdateCounter();
                        UpdateColumnSource();
                        // Elapsed time since ExecuteStartTime when one is recorded, otherwise the
                        // result's own estimate.
                        var executeTime = CurrentExecuteTime();
                        QueryStatus.Text = string.IsNullOrEmpty(executeTime)
                            ? result.EstimateTime()
                            : executeTime;

                        UpdateExportButtonState(true);
                        IsDataFetching = false;
                        CompleteDeferredResultActions();
                        UpdateHeightOnAppendMode();
                        Queried?.Invoke(this, null);
                        ScheduleAppendingFlagReset(generation);
                        resultBuffer.Settle?.Invoke();
                    });
                    return;
                }
                UpdateColumnSource();
                QueryStatus.Text = result.EstimateTime();
                StopTimerIfExist();
                UpdateExportButtonState(true);
                IsDataFetching = false;
                CompleteDeferredResultActions();
            }
            else
            {
                // Failure path: the message tab opens, QueryCount's content switches to the Error
                // resource, and a batch failure also sets sqlServerBatchFailed so later counter
                // updates keep showing Error.
                ShowMessage();
                QueryStatus.Text = result.EstimateTime();
                QueryCount.SetResourceReference(ContentControl.ContentProperty, "Error");
                if (batchLines != null)
                {
                    sqlServerBatchFailed = true;
                    QueryCount.SetResourceReference(TextBlock.TextProperty, "Error");
                }
                StopTimerIfExist();
                OnResultError?.Invoke(this, CreateErrorEventArgs(result, CurrentQueryIndex));
            }
            UpdateHeightOnAppendMode();
            Queried?.Invoke(this, null);
            ScheduleAppendingFlagReset(generation);
            resultBuffer.Settle?.Invoke();
        }

        /// <summary>
        /// Runs a find that was postponed during loading and redraws the chart when the chart tab
        /// is selected.
        /// </summary>
        void CompleteDeferredResultActions()
        {
            if (ShouldFindOnComplete)
            {
                ShouldFindOnComplete = false;
                ExecuteFinding();
            }
            if (ResultTabControl.SelectedIndex == 2)
            {
                LoadChart(ChartStyle, ChartYColumns, ChartXColumn);
            }
        }

        /// <summary>
        /// Takes the anchor once and clears it, so a second completion for the same buffer restores
        /// nothing.
        /// </summary>
        private void RestoreQueryResultSelectionAnchor(QueryResultBufferState resultBuffer)
        {
            var anchor = resultBuffer.SelectionAnchor;
            resultBuffer.SelectionAnchor = null;
            if (anchor is null)
            {
                return;
            }
            TableData.RestoreSelectionAnchor(anchor.Value);
        }

        /// <summary>
        /// Clears TableData.IsAppendingData 200 ms later unless another run has started meanwhile,
        /// which keeps the newer run's flag set.
        /// </summary>
        private void ScheduleAppendingFlagReset(long generation)
        {
            Dispatcher.Delay(200, () =>
            {
                if (!IsCleanedUp && IsCurrentQuerySession(generation))
                {
                    TableData.IsAppendingData = false;
                }
            });
        }

        /// <summary>
        /// Fits the containers to the rendered rows plus one row and 40 extra units, capped at 320:
        /// 5 rows of height 24 give 6 × 24 + 40 = 184.
        /// </summary>
        void UpdateHeightOnAppendMode()
        {
            if (!IsAppendMode) return;
            var rowHeight = TableData.RowHeight;
            var calculatedHeight = (TableData.RenderedRows() + 1) * rowHeight + 40;
            SetupHeight(Math.Min(calculatedHeight, 320));
        }

        /// <summary>
        /// Dispatcher.Invoke lets completion code on other threads change the button.
        /// </summary>
        void UpdateExportButtonState(bool isEnabled)
        {
            Dispatcher.Invoke(() => ExportButton.IsEnabled = isEnabled);
        }

        /// <summary>
        /// Starts the first run and attaches the search handlers; once a run has set IsDataFetched,
        /// later calls return without doing anything.
        /// </summary>
        public void StartStreamingData()
        {
            if (IsCleanedUp)
            {
                return;
            }
            if (IsDataFetched) return;
            StreamItemAsync();
            ValueTextView.TextChanged += SearchValueTextChanged;
            FormulaCb.SelectionChanged += SearchParamChanged;
            ColumnListCb.SelectionChanged += SearchParamChanged;
        }

        /// <summary>
        /// Runs a find only when both pickers hold strings, so a selected Separator gives no find.
        /// A null text searches with an empty keyword, which restores all rows and leaves IsFinding
        /// false.
        /// </summary>
        void ExecuteFinding()
        {
            if (!(ColumnListCb.SelectedItem is string column)) return;
            if (!(FormulaCb.SelectedItem is string op)) return;
            var keyword = ValueTextView.Text ?? "";
            ResultFindEventHandler(column, op, keyword, IsMatchCases);
            IsFinding = !string.IsNullOrEmpty(keyword);
        }

        /// <summary>
        /// Hides the pane and runs an empty find, which puts every cached row back into the grid.
        /// </summary>
        void CloseFinder()
        {
            ShowFindAndReplacePane(false);
            ResultFindEventHandler("", "", "", false);
            IsFinding = false;
        }

        void CloseFinder(object sender, RoutedEventArgs e)
        {
            CloseFinder();
        }

        /// <summary>
        /// Return cancels any pending debounced search and finds at once. Escape first selects all
        /// text; a second Escape closes the finder. On an empty box SelectionStart 0 and
        /// SelectionLength 0 already equal the text length, so one Escape closes it.
        /// </summary>
        void ValueKeydown(object sender, KeyEventArgs e)
        {
            if (sender != ValueTextView) return;
            //Handle keydown
            if (e.Key == Key.Return)
            {
                ClearRunningSource();
                ExecuteFinding();
                return;
            }
            if (e.Key == Key.Escape)
            {
                //close the filter if the value is searching
                if (IsSelectingAll(ValueTextView))
                {
                    CloseFinder();
                    return;
                }
                ValueTextView.SelectAll();
                return;
            }
        }

        bool IsSelectingAll(TextBox textbox)
        {
            return textbox.SelectionStart == 0 && textbox.SelectionLength == textbox.Text.Length;
        }

        /// <summary>
        /// Needs a non-empty search keyword, otherwise it plays the error sound. If no find is
        /// active, one runs first so the grid holds the matches; then the keyword and the replace
        /// box's text go out as fromWord and toWord for a single replacement.
        /// </summary>
        void Replace(object sender, RoutedEventArgs e)
        {
            string column = ColumnListCb.SelectedItem.ToString();
            string op = FormulaCb.SelectedItem.ToString();
            string keyword = ValueTextView.Text;
            string fromKeyWord = ReplaceTextView.Text ?? string.Empty;
            if (column == null || op == null || string.IsNullOrEmpty(keyword))
            {
                SystemService.PlayErrorSound();
                return;
            }
            if (!IsFinding)
            {
                ResultFindEventHandler(column, op, keyword, IsMatchCases);
            }
            ResultReplaceEvent?.Invoke(keyword, fromKeyWord, column, op, IsMatchCases, false);
        }

        /// <summary>
        /// Same steps as Replace, but the event asks for every match to be replaced.
        /// </summary>
        void ReplaceAll(object sender, RoutedEventArgs e)
        {
            string column = ColumnListCb.SelectedItem.ToString();
            string op = FormulaCb.SelectedItem.ToString();
            string keyword = ValueTextView.Text;
            string fromKeyWord = ReplaceTextView.Text ?? string.Empty;
            if (column == null || op == null || string.IsNullOrEmpty(keyword))
            {
                SystemService.PlayErrorSound();
                return;
            }
            if (!IsFinding)
            {
                ResultFindEventHandler(column, op, keyword, IsMatchCases);
            }
            ResultReplaceEvent?.Invoke(keyword, fromKeyWord, column, op, IsMatchCases, true);
        }

        /// <summary>
        /// Closing goes through CloseFinder, so it also restores all rows.
        /// </summary>
        void ToggleFindAndReplace(object sender, RoutedEventArgs e)
        {
            if (IsFindAndReplaceOpened)
            {
                CloseFinder();
                return;
            }
            ShowFindAndReplacePane(true);
        }

        /// <summary>
        /// Picker changes search after 100 ms and text changes after 300 ms; while rows are loading
        /// the search is postponed to completion instead.
        /// </summary>
        void SearchParamChanged(object sender, EventArgs e)
        {
            if (IsDataFetching)
            {
                ShouldFindOnComplete = true;
                return;
            }
            StartNewTokenSourceAfter(100);
        }

        void SearchValueTextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsDataFetching)
            {
                ShouldFindOnComplete = true;
                return;
            }
            StartNewTokenSourceAfter(300);
        }

        /// <summary>
        /// Debounces a find: each call cancels the previous source, so only the last change within
        /// the delay runs ExecuteFinding. A cancelled delay ends as a canceled task, which the
        /// continuation ignores. An uncancelled delay runs the find through Dispatcher.Invoke after
        /// clearing the source.
        /// </summary>
        void StartNewTokenSourceAfter(int delay)
        {
            if (IsCleanedUp)
            {
                return;
            }
            ClearRunningSource();
            var source = new CancellationTokenSource();
            ResultSearchSource = source;
            if (IsCleanedUp)
            {
                ClearRunningSource();
                return;
            }
            Task.Delay(delay, source.Token).ContinueWith(action =>
             {
                 if (action.IsCanceled)
                 {
                     return;
                 }
                 if (IsCleanedUp)
                 {
                     return;
                 }
                 Dispatcher.Invoke(() =>
                 {
                     if (IsCleanedUp)
                     {
                         return;
                     }
                     ClearRunningSource();
                     ExecuteFinding();
                 });
             });
        }

        /// <summary>
        /// Runs once. The remaining steps complete the stream, stop timers and search, detach
        /// handlers, release the charts, remove the grid, empty the caches and clear every event.
        /// </summary>
        public void CleanUp()
        {
            if (Interlocked.Exchange(ref CleanUpState, 1) != 0)
            {
                return;
            }
            // Incremented before anything is torn down, so callbacks already queued see a stale
            // session and stop.
            Interlocked.Increment(ref QuerySessionGeneration);
            DetachSqlServerResultStream();
            ClearRunningSource();
            StopTimerIfExist();
            Dt.Tick -= DispatcherTimerTick;

            IsDataFetching = false;
            ShouldFindOnComplete = false;
            ValueTextView.TextChanged -= SearchValueTextChanged;
            FormulaCb.SelectionChanged -= SearchParamChanged;
            ColumnListCb.SelectionChanged -= SearchParamChanged;
            ExportButton.Click -= OnExportButtonClick;
            ResultReplaceEvent -= ReplaceEventHandler;
            MouseWheel -= ResultControllerMouseWheel;
            Unloaded -= ResultControllerUnloaded;
            Chart.UpdateFinished -= ChartUpdateFinished;
            PieChart.OnChartPointClicked -= ChartOnChartPointClicked;

            // The chart's own cleanup comes with dropping the series and color lists.
            Chart.Cleanup();
            CleanupSeries();

            TableData.IsAppendingData = false;
            TableData.CleanUpForRemoval();
            DataContent.Children.Remove(TableData);
            CachedRows.Clear();
            CachedRows.TrimExcess();
            CachedColumns.Clear();
            CachedColumns.TrimExcess();
            Queries.Clear();
            Queries.TrimExcess();
            Messages.Clear();
            Messages.TrimExcess();
            RowUpdate.ClearCache();
            FormulaCb.ItemsSource = null;
            ColumnListCb.ItemsSource = null;
            Executor = null;
            Item = null;
            DataContext = null;
            GetQueryResultCount = null;
            PropertyChanged = null;
            ResultReplaceEvent = null;
            Queried = null;
            OnResultError = null;
            ExportAllResultsRequested = null;
        }

        private bool IsCleanedUp => Volatile.Read(ref CleanUpState) != 0;

        /// <summary>
        /// True only when the ReturnOnError setting is on and the current Executor reports an
        /// error.
        /// </summary>
        private bool IsError =>
            AppDelegate.AppSetting.ReturnOnError && Executor != null && Executor.IsError;

        /// <summary>
        /// Marking the wheel event handled keeps it from reaching ordinary handlers of ancestor
        /// elements.
        /// </summary>
        void ResultControllerMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        void ResultControllerUnloaded(object sender, RoutedEventArgs e)
        {
            StopTimerIfExist();
        }

        /// <summary>
        /// The null checks let it run when no search is pending.
        /// </summary>
        void ClearRunningSource()
        {
            ResultSearchSource?.Cancel();
            ResultSearchSource?.Dispose();
            ResultSearchSource = null;
        }

        /// <summary>
        /// A null GetQueryResultCount makes the comparison false, so the current result is exported
        /// directly.
        /// </summary>
        void OnExportButtonClick(object sender, RoutedEventArgs e)
        {
            if (GetQueryResultCount?.Invoke() > 1)
            {
                ShowExportContextMenu();
                return;
            }
            ExportData(sender, e);
        }

        /// <summary>
        /// Builds a fresh two-item menu on each click: one exports this result, the other raises
        /// ExportAllResultsRequested for the host.
        /// </summary>
        private void ShowExportContextMenu()
        {
            var selectResultMenu = new System.Windows.Controls.MenuItem
            {
                Header = Localizer.Localized("Export_result"),
            };
            selectResultMenu.Click += (s, args) =>
            {
                ExportData(ExportButton, args);
            };

            var allResultsMenu = new System.Windows.Controls.MenuItem
            {
                Header = Localizer.Localized("Export_results_from_all_tabs"),
            };
            allResultsMenu.Click += (s, args) =>
            {
                ExportAllResultsRequested?.Invoke(s, args);
            };

            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(selectResultMenu);
            contextMenu.Items.Add(allResultsMenu);
            contextMenu.PlacementTarget = ExportButton;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// On the chart tab, renders the visible chart container into a 96-DPI bitmap, so one pixel
        /// equals one device-independent unit, and writes it with a PNG encoder to the chosen file;
        /// cancelling the dialog exports nothing. Otherwise opens the export window with the grid's
        /// rows and ordered columns.
        /// </summary>
        private void ExportData(object sender, RoutedEventArgs e)
        {
            if (ResultTabControl.SelectedIndex == 2)
            {
                // charts
                var dialog = new SaveFileDialog
                {
                    Filter = "Image files (*.png;*.jpeg;*.gif;*.bmp)|*.png;*.jpeg;*.gif;*.bmp|All files (*.*)|*.*",
                    DefaultExt = "png",
                    FileName = "untitled"
                };
                if (dialog.ShowDialog() != true) return;
                var fileName = dialog.FileName;
                var width = (int)CartesianChartContainer.ActualWidth;
                var height = (int)CartesianChartContainer.ActualHeight;
                var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                if (ChartStyle == TPChartStyle.Pie)
                {
                    rtb.Render(PieChartContainer);
                }
                else
                {
                    rtb.Render(CartesianChartContainer);
                }

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                using (Stream stm = File.Create(fileName))
                {
                    encoder.Save(stm);
                }

                return;
            }
            new ExportResultWindow(DatabaseSv, Item, TableData.ResRows, TableData.GetOrderedColumns(), QueryIndex, false)
            {
                Owner = Window.GetWindow(this),
                ProgressBar = { Owner = Window.GetWindow(this) }
            }.ShowDialog();
        }

        /// <summary>
        /// Buttons carry the target tab index as a string Tag; a missing or non-numeric Tag leaves
        /// the tab unchanged.
        /// </summary>
        private void SwitchTab(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (button.Tag is string tabIndexString && int.TryParse(tabIndexString, out int tabIndex))
                {
                    ResultTabControl.SelectedIndex = tabIndex;
                }
            }
        }

        #endregion

        #region Handle find and replace events
        /// <summary>
        /// Always filters from the full CachedRows: an empty keyword restores them all, the
        /// any-column entry matches across every column, a named column matches only that column,
        /// and a column name not in CachedColumns shows no rows. The counter is updated afterwards.
        /// </summary>
        void ResultFindEventHandler(string column, string op, string keyword, bool matchCases)
        {
            if (string.IsNullOrEmpty(keyword))
            {
                TableData.ReplaceRows(CachedRows);
            }
            else if (column == Localizer.Localized("Any_column"))
            {
                var rows = MatchingRowsWithKeyword(CachedRows, CachedColumns, keyword, op, matchCases);
                TableData.ReplaceRows(rows);
            }
            else
            {
                var col = CachedColumns.Find(o => o.Name == column);
                if (col != null)
                {
                    var rows = MatchingRowsWithKeyword(CachedRows, new List<ColumnInterface> { col }, keyword, op,
                        matchCases);
                    TableData.ReplaceRows(rows);
                }
                else
                {
                    TableData.ReplaceRows(new List<RowInterface>());
                }
            }

            UpdateCounter();
        }

        /// <summary>
        /// After a batch failure it shows only the Error resource. Otherwise it formats the
        /// rendered row count with thousands separators, adds the selected count when rows are
        /// selected, and appends the auto-limit note when the current query is limited.
        /// </summary>
        void UpdateCounter()
        {
            if (sqlServerBatchFailed)
            {
                QueryCount.SetResourceReference(TextBlock.TextProperty, "Error");
                return;
            }
            var selectedCount = TableData.EffectiveSelectedRowCount;
            var backgroundRows = TableData.RenderedRows();
            var rowCounter = "";
            if (selectedCount > 0)
            {
                rowCounter += string.Format(Localizer.Localized("Result_rows_count_with_selected"), selectedCount, backgroundRows.ToString("N0"));
            }
            else
            {
                rowCounter += string.Format(Localizer.Localized("Result_rows_count"), backgroundRows.ToString("N0"));
            }
            // CurrentQueryIndex is one-based, so 2 checks Queries[1]; 0 or a number past the list
            // adds no note.
            if (CurrentQueryIndex - 1 >= 0 && CurrentQueryIndex - 1 < Queries.Count && Queries[CurrentQueryIndex - 1].IsLimit)
            {
                rowCounter += string.Format(Localizer.Localized("Auto_limit_rows"), DatabaseSv.connection.LimitQueryRowsReturned);
            }
            QueryCount.Text = rowCounter;
        }
        /// <summary>
        /// Adds each row once, at its first matching column; bool, bytea and moment columns and
        /// null cells never match. The output keeps the input order.
        /// </summary>
        List<RowInterface> MatchingRowsWithKeyword(List<RowInterface> rows, List<ColumnInterface> columns, string keyword, string op, bool matchCases)
        {
            var cachedRows = new List<RowInterface>();

            foreach (var row in rows)
            {
                foreach (var column in columns)
                {
                    if (!CanFindWithColumn(column)) continue;
                    string rowValue = row.Raw(column.Index);
                    if (rowValue != null && StringUtils.Match(rowValue, keyword, op, matchCases))
                    {
                        cachedRows.Add(row);
                        break;
                    }
                }
            }

            return cachedRows;
        }

        bool CanFindWithColumn(ColumnInterface column)
        {
            return !column.IsBool() && !column.IsBytea() && !column.IsMoment();
        }

        void ReplaceEventHandler(string fromWord, string toWord, string column, string op, bool matchCases, bool isReplaceAll)
        {
            TableData.Replace(fromWord, toWord, column, op, matchCases, isReplaceAll);
        }

        void RowChangedHandler(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item)
        {
            UpdateCounter();
        }

        /// <summary>
        /// Update the counter of rendered rows.
        /// </summary>
        void RenderedRowsChangedHandler(object sender, EventArgs e)
        {
            UpdateCounter();
        }
        #endregion

        #region Timer

        void SetupTimer()
        {
            Dt.Tick += DispatcherTimerTick;
            Dt.Interval = new TimeSpan(0, 0, 0, 0, 100);
        }

        /// <summary>
        /// Resets both start times to now and shows the first elapsed text before the first tick.
        /// </summary>
        void StartTimer()
        {
            StopTimerIfExist();
            StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            ExecuteStartTime = StartTime;
            UpdateTimerStatus();
            Dt.Start();
        }

        /// <summary>
        /// StartTime -1 stops the text updates; ExecuteStartTime is kept for
        /// ResumeTimerForRendering and CurrentExecuteTime.
        /// </summary>
        void StopTimerIfExist()
        {
            StartTime = -1;
            Dt.Stop();
        }

        void DispatcherTimerTick(object sender, EventArgs e)
        {
            UpdateTimerStatus();
        }

        void UpdateTimerStatus()
        {
            if (StartTime > 0)
            {
                string time = ConvertTimeSpanToString(StartTime);
                QueryStatus.Text = string.Format(Localizer.Localized("Waiting_time"), time);
            }
        }

        /// <summary>
        /// Does nothing when no execution start is recorded.
        /// </summary>
        void ResumeTimerForRendering()
        {
            if (ExecuteStartTime <= 0)
            {
                return;
            }
            StartTime = ExecuteStartTime;
            UpdateTimerStatus();
            Dt.Start();
        }

        string CurrentExecuteTime()
        {
            if (ExecuteStartTime <= 0)
            {
                return "";
            }
            return ConvertTimeSpanToString(ExecuteStartTime);
        }

        /// <summary>
        /// More than 1000 ms gives seconds with one decimal, otherwise whole milliseconds: 1500 ms
        /// gives 1.5 s, while exactly 1000 ms gives 1000 ms.
        /// </summary>
        string ConvertTimeSpanToString(double startTime)
        {
            double timeSpans = DateTimeOffset.Now.ToUnixTimeMilliseconds() - startTime;
            if (timeSpans > 1000)
            {
                return (timeSpans / 1000).ToString("0.0") + " s";
            }
            return timeSpans.ToString("0") + " ms";
        }
        #endregion

        #region Chart
        public bool IsPinned { get; set; } = false;

        public void MakePinned(bool isPinned)
        {
            IsPinned = isPinned;
            OnPropertyChanged(nameof(IsPinned));
        }

        void SetupChart()
        {
            Chart.Visibility = Visibility.Collapsed;
            PieChart.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Redraws with the stored options only while a chart is visible, so option changes made
        /// while both charts are hidden wait for the next LoadChart.
        /// </summary>
        void ReloadChartIfNeeded()
        {
            if (Chart.Visibility == Visibility.Visible
                || PieChart.Visibility == Visibility.Visible)
            {
                LoadChart(ChartStyle, ChartYColumns, ChartXColumn);
            }
        }

        /// <summary>
        /// Updates colors in place and asks each chart to redraw only once its canvas exists.
        /// </summary>
        private void RefreshChartColors()
        {
            ChartColorRendering.RefreshSeries(Series, SeriesColors, ShowYAxisValueOnTop);
            ChartColorRendering.RefreshSeries(PieSeries, PieColors, ShowYAxisValueOnTop);
            ChartColorRendering.RefreshAxes(XAxes);
            ChartColorRendering.RefreshAxes(YAxes);
            ChartColorRendering.RefreshLegend(Chart);
            ChartColorRendering.RefreshLegend(PieChart);

            if (Chart.Canvas != null)
            {
                Chart.CoreChart.Update();
            }
            if (PieChart.Canvas != null)
            {
                PieChart.CoreChart.Update();
            }
        }

        /// <summary>
        /// Try to load the chart.
        /// This will not rerender if the options don't change.
        /// </summary>
        void LoadChartIfNeeded(TPChartStyle style, List<string> yColumns, string xColumn)
        {
            // IsDiff compares by position, so the same columns in a different order count as a
            // change.
            if (!IsDiff(yColumns, ChartYColumns) && xColumn == ChartXColumn && ChartStyle == style)
                return;
            LoadChart(style, yColumns, xColumn);
        }

        /// <summary>
        /// Produces one label per row and one value per row for each y column; cells that fail to
        /// parse become 0 because TryParse leaves the value at 0. The first and last rows always
        /// get labels, 0 percent blanks the rest and 100 percent labels every row. Otherwise a
        /// target count is floor(percent × rows / 100), raised by one when it has the same parity
        /// as the row count, and labels are spaced rows / target apart.
        /// </summary>
        Tuple<List<string>, List<List<double>>> BuildLabels(List<string> yColumns, string xColumn)
        {
            var rows = TableData.ResRows;
            var numericColumns = GetNumericColumns();
            var data = new List<List<double>>();
            var labels = new List<string>();
            var labelValue = XAxisLabelCounter;
            double visibleLabelCount = Math.Floor(labelValue * rows.Count / 100);
            // With 10 rows at 40 percent the target is 4, the same parity as 10, so it becomes 5.
            // With an odd row count and a target of 0 nothing changes, the step becomes infinite
            // and no middle label is drawn.
            if ((rows.Count % 2 == 0 && visibleLabelCount % 2 == 0) || (rows.Count % 2 == 1 && visibleLabelCount % 2 == 1))
            {
                visibleLabelCount = visibleLabelCount + 1;
            }
            // With 10 rows at 50 percent the target is 5, step 2; countLabel starts at 2 for the
            // two end labels, so rows 3 and 6 get labels and the axis shows rows 0, 3, 6 and 9.
            double stepToDraw = rows.Count / visibleLabelCount;
            var nextLabelStartStep = stepToDraw;
            int countLabel = 2;

            for (var no = 0; no < yColumns.Count; no++)
            {
                data.Add(new List<double>());
            }

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                for (int j = 0; j < yColumns.Count; j++)
                {
                    var op = yColumns[j];
                    double.TryParse(row.Raw(op), out double value);
                    data[j].Add(value);
                }

                if (i == 0 || i == rows.Count - 1)
                {
                    labels.Add(row.Raw(xColumn ?? "") ?? "");
                }
                else
                {
                    if (XAxisLabelCounter == 0)
                    {
                        labels.Add("");
                    }
                    else if (XAxisLabelCounter == 100)
                    {
                        labels.Add(row.Raw(xColumn ?? "") ?? "");
                    }
                    else
                    {
                        if (i > nextLabelStartStep && countLabel < visibleLabelCount)
                        {
                            labels.Add(row.Raw(xColumn ?? "") ?? "");
                            nextLabelStartStep = i + stepToDraw;
                            ++countLabel;
                        }
                        else
                        {
                            labels.Add("");
                        }
                    }
                }
            }

            return new Tuple<List<string>, List<List<double>>>(labels, data);
        }

        /// <summary>
        /// Stores the options first, so they are remembered even when nothing can be drawn. With no
        /// rows, no result columns or no y columns both charts are hidden and the series cleared.
        /// Otherwise labels and values come from BuildLabels, the y axis is built before the series
        /// and the x axis after, bindings are notified, and the chart matching the style is shown.
        /// </summary>
        void LoadChart(TPChartStyle style, List<string> yColumns, string xColumn)
        {
            var rows = TableData.ResRows;
            var numericColumns = GetNumericColumns();

            ChartStyle = style;
            // Keeps the caller's list instance; ChartReset clears this same list in place.
            ChartYColumns = yColumns;
            ChartXColumn = xColumn;
            Chart.Cleanup();
            Chart.ChartStyle = style == TPChartStyle.Line
                ? CartesianChart.ChartStyleOption.Line
                : CartesianChart.ChartStyleOption.Bar;
            if (rows.Count == 0 || numericColumns.Count == 0 || yColumns.Count == 0)
            {
                CleanupSeries();
                Chart.Visibility = Visibility.Collapsed;
                PieChart.Visibility = Visibility.Collapsed;
                return;
            }

            var labelResult = BuildLabels(yColumns, xColumn);
            var labels = labelResult.Item1;
            var data = labelResult.Item2;

            LoadYAxes(data);
            LoadSeries(style, data, yColumns, labels);
            LoadXAxes(labels.ToArray(), xColumn);

            OnPropertyChanged(nameof(Series));
            OnPropertyChanged(nameof(PieSeries));
            OnPropertyChanged(nameof(YAxes));
            OnPropertyChanged(nameof(XAxes));
            switch (ChartStyle)
            {
                case TPChartStyle.Line:
                case TPChartStyle.Bar:
                    PieChart.Visibility = Visibility.Collapsed;
                    Chart.Visibility = Visibility.Visible;
                    break;
                case TPChartStyle.Pie:
                    PieChart.Visibility = Visibility.Visible;
                    Chart.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        void CleanupSeries()
        {
            Series.Clear();
            PieSeries.Clear();
            SeriesColors.Clear();
            PieColors.Clear();
            OnPropertyChanged(nameof(Series));
            OnPropertyChanged(nameof(PieSeries));
        }
        /// <summary>
        /// Builds one series per y column for line and bar styles, colored from colors derived from
        /// FirstSeriesColor. For pie, each value of each column becomes its own single-value
        /// PieSeries with its own color and label, the label falling back to the value index when
        /// the x label is blank.
        /// </summary>
        void LoadSeries(TPChartStyle style, List<List<double>> data, List<string> yColumns, List<string> labels)
        {
            // With the scalar 2 the dash pattern is 6 units drawn and 4 skipped.
            var densityScalar = 2; //change to 3 or 4 to get high-res image
            var effectItems = new float[] { 3 * densityScalar, 2 * densityScalar }; //[3, 2]x is the dot pattern. 
            var dashEffect = new DashEffect(effectItems, 0);

            Series.Clear();
            PieSeries.Clear();
            FirstSeriesColor.ResolveForUse();
            // Pie styles get no series colors, since their colors come per value from
            // CreatePieColors below.
            SeriesColors = style == TPChartStyle.Pie
                ? new List<ChartColorSelection>()
                : ChartColorRendering.CreateSeriesColors(FirstSeriesColor, data.Count);
            PieColors.Clear();

            for (int i = 0; i < data.Count; i++)
            {
                var vals = data[i];
                var title = yColumns[i];
                var labelColors = ShowYAxisValueOnTop
                    ? ColorUtils.GetResource("CommonTextBrush")
                    : Brushes.Transparent;
                var skColor = default(SKColor);
                PieSeries<double> defaultPieSeries;
                if (style != TPChartStyle.Pie)
                {
                    var color = SeriesColors[i].Brush.Color;
                    skColor = new SKColor(color.R, color.G, color.B, color.A);
                }
                // Switches on ChartStyle, which LoadChart has just set to the same value as style.
                switch (ChartStyle)
                {
                    case TPChartStyle.Line:
                        {
                            Series.Add(new LineSeries<double, RectangleGeometry>
                            {
                                Name = title,
                                Values = vals,
                                Fill = null,
                                Stroke = new SolidColorPaint(skColor, 0.75f) { PathEffect = dashEffect },
                                GeometryStroke = null,
                                GeometryFill = new SolidColorPaint(skColor),
                                GeometrySize = 6,
                                LineSmoothness = 0,
                                DataPadding = new LvcPoint { X = 0.75f, Y = 1.25f },

                                DataLabelsPaint = new SolidColorPaint(new SKColor(labelColors.Color.R, labelColors.Color.G, labelColors.Color.B, labelColors.Color.A)),
                                DataLabelsPosition = DataLabelsPosition.End,
                                DataLabelsSize = 10
                            });
                        }
                        break;
                    case TPChartStyle.Bar:
                        {
                            Series.Add(new ColumnSeries<double, RectangleGeometry>
                            {
                                Name = title,
                                Values = vals,
                                Stroke = null,
                                Fill = new SolidColorPaint(skColor),
                                IgnoresBarPosition = true,
                                DataPadding = new LvcPoint { X = 0.75f, Y = 1.25f },

                                DataLabelsPaint = new SolidColorPaint(new SKColor(labelColors.Color.R, labelColors.Color.G, labelColors.Color.B, labelColors.Color.A)),
                                DataLabelsPosition = DataLabelsPosition.End,
                                DataLabelsSize = 10,
                                MaxBarWidth = 30,

                                MiniatureShapeSize = 10,
                            });
                        }
                        break;
                    case TPChartStyle.Pie:
                        var pieColors = ChartColorRendering.CreatePieColors(vals.Count);
                        PieColors.AddRange(pieColors);
                        double sum = 0;
                        foreach (var s in vals) sum += s;

                        for (int j = 0; j < vals.Count; j++)
                        {
                            var s = vals[j];
                            var label = j < labels.Count && !string.IsNullOrWhiteSpace(labels[j])
                                ? labels[j]
                                : j.ToString();
                            var color = pieColors[j].Brush.Color;
                            var skColorL = new SKColor(color.R, color.G, color.B, color.A);
                            double value = s;
                            string valueStr = value.ToString();
                            // Values 1 and 3 sum to 4, giving 25.00 and 75.00 with two decimals.
                            if (CalculatePercentage)
                            {
                                value = s * 100 / sum;
                                valueStr = value.ToString($"F{2}");
                            }

                            defaultPieSeries = new PieSeries<double>
                            {
                                Values = new double[] { value },
                                Name = label,
                                Fill = new SolidColorPaint(skColorL),
                                IsFillSeries = false,
                                DataLabelsPaint = new SolidColorPaint(new SKColor(labelColors.Color.R, labelColors.Color.G, labelColors.Color.B, labelColors.Color.A)),
                                DataLabelsPosition = ShowValuesOutsideChart ? PolarLabelsPosition.Outer : PolarLabelsPosition.ChartCenter,
                                DataLabelsPadding = new LiveChartsCore.Drawing.Padding(48),
                                DataLabelsSize = 10,
                                DataLabelsFormatter = (point) => valueStr + Environment.NewLine + label,
                                MiniatureShapeSize = 10,
                            };

                            PieSeries.Add(defaultPieSeries);

                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Single y axis using theme brushes. Without MinYAxisValue both limits are left to the
        /// chart; with it the upper limit and the forced step come from the helpers below.
        /// </summary>
        void LoadYAxes(List<List<double>> data)
        {
            var labelColors = ColorUtils.GetResource("CommonTextBrush");
            var separatorColors = ColorUtils.GetResource("ControlBorderColorBrush");
            var highlightColors = ColorUtils.GetResource("StatusColor2Brush");
            var minimumStep = CalculateYAxisMinStep(data);
            var maximumLimit = CalculateYAxisMaxLimit(data, minimumStep);

            YAxes = new List<Axis>()
            {
                new Axis
                {
                    LabelsPaint = new SolidColorPaint(new SKColor(labelColors.Color.R, labelColors.Color.G, labelColors.Color.B, labelColors.Color.A)),
                    SeparatorsPaint = new SolidColorPaint(new SKColor(separatorColors.Color.R, separatorColors.Color.G, separatorColors.Color.B, separatorColors.Color.A)),
                    TextSize = 12,
                    ShowSeparatorLines = YAxisShowSeparators,
                    MinLimit = MinYAxisValue,
                    MaxLimit = maximumLimit,
                    MinStep = minimumStep,
                    ForceStepToMin = MinYAxisValue.HasValue && minimumStep > 0,
                    CrosshairPaint = new SolidColorPaint
                    {
                        Color = new SKColor(highlightColors.Color.R, highlightColors.Color.G, highlightColors.Color.B, highlightColors.Color.A),
                        StrokeThickness = 1,
                        PathEffect = new DashEffect(new float[] { 4, 4 }, 0)
                    },
                }
            };
        }

        /// <summary>
        /// Ignores NaN and infinite values and returns 0 when none remain. The span runs from
        /// MinYAxisValue, or the smallest value, to the largest; when it is not positive it falls
        /// back to the absolute maximum and then to 1, and it is cut into five rounded steps.
        /// Values 3 to 48 give 45 / 5 = 9, rounded to 10; all values 7 give 7 / 5 = 1.4, rounded to
        /// 2.
        /// </summary>
        double CalculateYAxisMinStep(List<List<double>> data)
        {
            var minimum = double.MaxValue;
            var maximum = double.MinValue;
            var hasVisibleValue = false;

            foreach (var series in data)
            {
                foreach (var value in series)
                {
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        continue;
                    }

                    minimum = Math.Min(minimum, value);
                    maximum = Math.Max(maximum, value);
                    hasVisibleValue = true;
                }
            }

            if (!hasVisibleValue)
            {
                return 0;
            }

            var lowerBound = MinYAxisValue ?? minimum;
            var span = maximum - lowerBound;
            if (span <= 0)
            {
                span = Math.Abs(maximum);
            }
            if (span <= 0)
            {
                span = 1;
            }

            return NiceAxisStep(span / 5);
        }

        /// <summary>
        /// Used only with MinYAxisValue. Rounds the larger of the data maximum and the minimum plus
        /// one step up to a whole number of steps; a step that is not positive or finite counts as
        /// 1.
        /// </summary>
        double? CalculateYAxisMaxLimit(List<List<double>> data, double minStep)
        {
            if (!MinYAxisValue.HasValue)
            {
                return null;
            }

            var maximum = double.MinValue;
            var hasVisibleValue = false;

            foreach (var series in data)
            {
                foreach (var value in series)
                {
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        continue;
                    }

                    maximum = Math.Max(maximum, value);
                    hasVisibleValue = true;
                }
            }

            var safeStep = minStep > 0 && !double.IsNaN(minStep) && !double.IsInfinity(minStep) ? minStep : 1;
            var lowerBound = MinYAxisValue!.Value;
            // Minimum 0, maximum 48 and step 10 give 50; minimum 100 with maximum 48 and step 10
            // gives 110, keeping at least one step above the minimum.
            var target = hasVisibleValue ? Math.Max(maximum, lowerBound + safeStep) : lowerBound + safeStep;
            var limit = Math.Ceiling(target / safeStep) * safeStep;
            if (limit <= lowerBound)
            {
                limit = lowerBound + safeStep;
            }

            return limit;
        }

        /// <summary>
        /// Rounds a positive step up to 1, 2 or 5 times a power of ten: 37 has magnitude 10 and
        /// normalized 3.7, giving 50; 0.12 has magnitude 0.1 and normalized 1.2, giving 0.2. Input
        /// that is not positive or not finite gives 0.
        /// </summary>
        static double NiceAxisStep(double rawStep)
        {
            if (rawStep <= 0 || double.IsNaN(rawStep) || double.IsInfinity(rawStep))
            {
                return 0;
            }

            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
            var normalized = rawStep / magnitude;
            if (normalized <= 1) return magnitude;
            if (normalized <= 2) return 2 * magnitude;
            if (normalized <= 5) return 5 * magnitude;
            return 10 * magnitude;
        }

        /// <summary>
        /// Accepts a stored double or float, or text parsed with the invariant culture and then the
        /// current one; NaN, infinity, blank and unparseable input give null. Text 1,5 fails the
        /// invariant parse and reads as 1.5 in a culture whose decimal separator is a comma.
        /// </summary>
        private static double? ParseNullableDoubleOption(object value)
        {
            if (value == null) return null;
            if (value is double doubleValue)
            {
                return !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue) ? doubleValue : (double?)null;
            }
            if (value is float floatValue)
            {
                return !float.IsNaN(floatValue) && !float.IsInfinity(floatValue) ? floatValue : (double?)null;
            }

            var text = value.ToString();
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out doubleValue)
                || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out doubleValue))
            {
                return !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue) ? doubleValue : (double?)null;
            }
            return null;
        }

        /// <summary>
        /// Replaces the x axis with the given labels, the current rotation and the separator
        /// setting.
        /// </summary>
        void LoadXAxes(string[] labels, string xColumn)
        {
            var labelColors = ColorUtils.GetResource("CommonTextBrush");
            var separatorColors = ColorUtils.GetResource("ControlBorderColorBrush");
            var highlightColors = ColorUtils.GetResource("StatusColor2Brush");
            XAxes = new List<Axis>()
            {
                new Axis
                {
                    Labels = labels,
                    LabelsPaint = new SolidColorPaint(new SKColor(labelColors.Color.R, labelColors.Color.G, labelColors.Color.B, labelColors.Color.A)),
                    SeparatorsPaint = new SolidColorPaint(new SKColor(separatorColors.Color.R, separatorColors.Color.G, separatorColors.Color.B, separatorColors.Color.A)),
                    TextSize = 12,
                    ShowSeparatorLines = XAxisShowSeparators,
                    LabelsRotation = XAxisLabelRotate,
                    CrosshairPaint = new SolidColorPaint
                    {
                        Color = new SKColor(highlightColors.Color.R, highlightColors.Color.G, highlightColors.Color.B, highlightColors.Color.A),
                        StrokeThickness = 1,
                        PathEffect = new DashEffect(new float[] { 4, 4 }, 0)
                    },
                }
            };
        }

        /// <summary>
        /// Copies every result column of the grid with no type filter; a null or empty column list
        /// gives an empty list.
        /// </summary>
        List<ColumnInterface> GetNumericColumns()
        {
            var columns = new List<ColumnInterface>();
            if (TableData.ResColumns != null && TableData.ResColumns.Count > 0)
            {
                foreach (var column in TableData.ResColumns)
                {
                    columns.Add(column);
                }
            }
            return columns;
        }

        bool IsDiff(List<string> a, List<string> b)
        {
            if (a.Count != b.Count) return true;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Chart - Event

        #region Style

        /// <summary>
        /// Builds a fresh three-item menu on each click; each item's DataContext carries the style
        /// read by ChangeChartStyle, and the current style is checked.
        /// </summary>
        private void ChartSwitchStyle(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var switchStyleMenu = new System.Windows.Controls.MenuItem
                {
                    Header = Localizer.Localized("Metrics_Line_Chart"),
                    DataContext = TPChartStyle.Line,
                    IsChecked = ChartStyle == TPChartStyle.Line,
                };
                var statisticMenu = new System.Windows.Controls.MenuItem
                {
                    Header = Localizer.Localized("Metrics_Bar_Chart"),
                    DataContext = TPChartStyle.Bar,
                    IsChecked = ChartStyle == TPChartStyle.Bar,
                };
                var pieChartMenu = new System.Windows.Controls.MenuItem
                {
                    Header = Localizer.Localized("Metrics_Pie_Chart"),
                    DataContext = TPChartStyle.Pie,
                    IsChecked = ChartStyle == TPChartStyle.Pie,
                };
                switchStyleMenu.Click += ChangeChartStyle;
                statisticMenu.Click += ChangeChartStyle;
                pieChartMenu.Click += ChangeChartStyle;

                var contextMenu = new ContextMenu();
                contextMenu.Items.Add(switchStyleMenu);
                contextMenu.Items.Add(statisticMenu);
                contextMenu.Items.Add(pieChartMenu);
                contextMenu.PlacementTarget = button;
                contextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Relabels the axis buttons, then redraws only if the style differs from the stored one.
        /// </summary>
        private void ChangeChartStyle(object sender, RoutedEventArgs e)
        {
            var menu = sender as System.Windows.Controls.MenuItem;
            if (menu != null)
            {
                var context = menu.DataContext;
                if (context is TPChartStyle style)
                {
                    UpdateButtonsOnChartStyles(style);
                    LoadChartIfNeeded(style, ChartYColumns, ChartXColumn);
                }
            }
        }

        /// <summary>
        /// Opens the y-axis picker with the current settings; each of its events stores one option
        /// and redraws when a chart is visible. Moving labels outside only updates the existing pie
        /// series' label position instead of rebuilding them.
        /// </summary>
        private void ChartSelectYAxis(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var columns = GetNumericColumns().Select(o => o.Name).ToList();
                if (AppDelegate.AppSetting.DefaultAvancedFilterColumnSort == 1)
                {
                    columns.Sort();
                }
                var window = new YAxisColumnsPickerWindow(columns, ChartYColumns, FirstSeriesColor.Brush, YAxisShowSeparators, ShowValuesOutsideChart, CalculatePercentage, ChartStyle, MinYAxisValue);
                window.ColumnsPicked += (List<string> columns) =>
                {
                    LoadChartIfNeeded(ChartStyle, columns, ChartXColumn);
                };
                window.YAxisShowSeparatorsToggled += (bool isShowed) =>
                {
                    YAxisShowSeparators = isShowed;
                    ReloadChartIfNeeded();
                };
                window.ShowYAxisValueChanged += (isShowed, value) =>
                {
                    // Any value that is not a bool counts as false.
                    ShowYAxisValueOnTop = isShowed is bool s && s;
                    ReloadChartIfNeeded();
                };
                window.ChartSeriesBrushChanged += (brush, colorIndex) =>
                {
                    FirstSeriesColor.Set(ChartColorSelection.GetHex(brush), colorIndex);
                    ReloadChartIfNeeded();
                };
                window.YAxisMinValueChanged += (value) =>
                {
                    MinYAxisValue = value;
                    ReloadChartIfNeeded();
                };
                window.YAxisShowValueOutside += (value) =>
                {
                    ShowValuesOutsideChart = value;
                    if (ChartStyle == TPChartStyle.Pie)
                    {
                        foreach (var item in PieSeries)
                        {
                            if (item is PieSeries<double> series)
                            {
                                series.DataLabelsPosition = ShowValuesOutsideChart ? PolarLabelsPosition.Outer : PolarLabelsPosition.ChartCenter;
                                OnPropertyChanged(nameof(PieSeries));
                            }
                        }
                    }
                };
                window.YAxisCalculatePercent += (value) =>
                {
                    CalculatePercentage = value;
                    ReloadChartIfNeeded();
                };
                window.ShowAt(button, 0, VerticalPopupPosition.Bottom);
            }
        }

        /// <summary>
        /// Label count and rotation changes rebuild only the x axis from BuildLabels; its data part
        /// is discarded and the series stay as they are.
        /// </summary>
        private void ChartSelectXAxis(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var columns = TableData.ResColumns.Select(o => o.Name).ToList();
                if (AppDelegate.AppSetting.DefaultAvancedFilterColumnSort == 1)
                {
                    columns.Sort();
                }

                var window = new XAxisColumnPickerWindow(columns, ChartXColumn, XAxisShowSeparators, XAxisLabelCounter, XAxisLabelRotate, ChartStyle);
                window.ColumnPicked += (string column) =>
                {
                    LoadChartIfNeeded(ChartStyle, ChartYColumns, column);
                };
                window.XAxisShowSeparatorsToggled += (bool isShowed) =>
                {
                    XAxisShowSeparators = isShowed;
                    ReloadChartIfNeeded();
                };
                window.XAxisLabelCountChanged += (double value) =>
                {
                    XAxisLabelCounter = value;
                    var toLoadChart = BuildLabels(ChartYColumns, ChartXColumn);
                    var labels = toLoadChart.Item1;
                    var data = toLoadChart.Item2;
                    LoadXAxes(labels.ToArray(), ChartXColumn);
                    OnPropertyChanged(nameof(XAxes));
                };
                window.XAxisLabelRotationChanged += (double value) =>
                {
                    XAxisLabelRotate = value;
                    var toLoadChart = BuildLabels(ChartYColumns, ChartXColumn);
                    var labels = toLoadChart.Item1;
                    var data = toLoadChart.Item2;
                    LoadXAxes(labels.ToArray(), ChartXColumn);
                    OnPropertyChanged(nameof(XAxes));
                };
                window.ShowAt(button, 0, VerticalPopupPosition.Bottom);
            }
        }

        void SwitchXColumn(object sender, RoutedEventArgs e)
        {
            var menu = sender as System.Windows.Controls.MenuItem;
            if (menu != null)
            {
                var column = menu.DataContext as string;
                if (column != null)
                {
                    LoadChartIfNeeded(ChartStyle, ChartYColumns, column);
                }
            }
        }

        /// <summary>
        /// Clears the stored y columns in place, the x column, the minimum, the series and the x
        /// axis, then hides both charts; pie series and the y axis stay until the next LoadChart.
        /// </summary>
        void ChartReset(object sender, RoutedEventArgs e)
        {
            ChartYColumns.Clear();
            ChartXColumn = "";
            MinYAxisValue = null;
            Series.Clear();
            XAxes = new List<Axis>();
            OnPropertyChanged(nameof(Series));
            Chart.Visibility = Visibility.Collapsed; // remove leftover labels
            PieChart.Visibility = Visibility.Collapsed;
        }

        #endregion

        public Thickness ChartBorder
        {
            get => _border;
            set
            {
                _border = value;
                OnPropertyChanged(nameof(ChartBorder));
            }
        }
        /// <summary>
        /// Derives the margins around the draw area: a chart 800 wide with the draw area at x 50
        /// and 700 wide gives left 50 and right 800 − 50 − 700 = 50. Charts that are not cartesian
        /// give zero margins.
        /// </summary>
        private void ChartUpdateFinished(IChartView chart)
        {
            float left = 0, right = 0, top = 0, bottom = 0;

            if (chart.CoreChart is CartesianChartEngine c)
            {

                left = c.DrawMarginLocation.X;
                top = c.DrawMarginLocation.Y;

                right = (float)Chart.ActualWidth - left - c.DrawMarginSize.Width;
                bottom = (float)Chart.ActualHeight - top - c.DrawMarginSize.Height;
            }

            ChartBorder = new Thickness(left, top, right, bottom);
        }
        /// <summary>
        /// With several points the text ends up describing the last one.
        /// </summary>
        private void ChartOnChartPointClicked(ChartPoint[] points)
        {
            if (points.Length == 0)
            {
                CrosshairTbl.Text = "";
            }
            else
            {
                foreach (var item in points)
                {
                    CrosshairTbl.Text = $"value: {item.Coordinate.PrimaryValue}, label: {item.Context.Series.Name}";
                }
            }

        }
        /// <summary>
        /// Works only when the control sits in a WorkspaceWindow; otherwise nothing happens.
        /// </summary>
        private void AddChartToMetricsBoard(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this) as WorkspaceWindow;
            if (window == null)
            {
                return;
            }
            var obj = new MetricsObject(BuildChartData());
            window.OpenMetricsAndAddingChart(obj);
        }

        /// <summary>
        /// Builds the metrics chart definition with a new lower-case GUID id, the query chosen by
        /// the one-based QueryIndex (empty when out of range) and the chart options. Pie and
        /// cartesian charts write different option keys, and label_count stores the percentage as a
        /// fraction, so 50 becomes 0.5.
        /// </summary>
        Dictionary<string, object> BuildChartData()
        {
            string label;
            string tag;
            switch (ChartStyle)
            {
                case TPChartStyle.Bar:
                    label = Localizer.Localized("Metrics_Bar_Chart");
                    tag = "bar_chart";
                    break;
                case TPChartStyle.Line:
                    label = Localizer.Localized("Metrics_Line_Chart");
                    tag = "line_chart";
                    break;
                default:
                    label = Localizer.Localized("Metrics_Pie_Chart");
                    tag = "pie_chart";
                    break;
            }
            var query = QueryIndex >= 1 && QueryIndex <= Queries.Count ? Queries[QueryIndex - 1].FinalQuery : "";
            if (ChartStyle == TPChartStyle.Pie)
            {
                var data = new Dictionary<string, object>
                {
                    { "id", Guid.NewGuid().ToString().ToLower() },
                    { "label", label },
                    { "type", tag },
                    { "query", query },
                    { "y_axis", ChartYColumns.Select(item => item as object).ToList() },
                    { "event_type", "tick" },
                    { "pause_refresh", false },
                    { "x_axis", ChartXColumn },
                    { "refresh_rate", 3 },
                    { "show_value_outside_chart", ShowValuesOutsideChart },
                    { "calculate_the_percentage", CalculatePercentage },
                };
                AddResultSetIndex(data, query);
                FirstSeriesColor.WriteTo(data, "color", "color_index");
                return data;
            }
            else
            {
                var data = new Dictionary<string, object>
                {
                    { "id", Guid.NewGuid().ToString().ToLower() },
                    { "label", label },
                    { "type", tag },
                    { "query", query },
                    { "y_axis", ChartYColumns.Select(item => item as object).ToList() },
                    { "event_type", "tick" },
                    { "pause_refresh", false },
                    { "x_axis", ChartXColumn },
                    { "refresh_rate", 3 },
                    { "show_y_axis_grid_lines", YAxisShowSeparators },
                    { "show_x_axis_grid_lines", XAxisShowSeparators },
                    { "show_y_axis_value_on_top", ShowYAxisValueOnTop },
                    { "label_count", XAxisLabelCounter / 100 },
                    { "label_rotation_angle", XAxisLabelRotate },
                };
                AddResultSetIndex(data, query);
                FirstSeriesColor.WriteTo(data, "color", "color_index");
                if (MinYAxisValue.HasValue)
                {
                    data.Add("min_y_axis_value", MinYAxisValue.Value);
                }
                return data;
            }
        }

        /// <summary>
        /// Result-set details are written only for a positive index with a non-blank query.
        /// </summary>
        private void AddResultSetIndex(Dictionary<string, object> data, string query)
        {
            if (sqlServerResultSetIndex <= 0 || string.IsNullOrWhiteSpace(query))
            {
                return;
            }
            data.Add("result_set_index", sqlServerResultSetIndex);
            data.Add("result_set_query", query);
        }

        /// <summary>
        /// Setting it clears the crosshair text and passes the point to the chart; for a cartesian
        /// chart with axes it then writes x and y with one decimal. X is a row index, because
        /// series points use their position as x.
        /// </summary>
        public LvcPoint? ChartClickedPoint
        {
            get
            {
                return chartClickedPoint;
            }
            set
            {
                chartClickedPoint = value;
                CrosshairTbl.Text = null;
                Chart.ChartClickedPoint = value;

                if (value == null || XAxes.Count == 0 || YAxes.Count == 0) return;

                if (Chart.CoreChart is not CartesianChartEngine cartesian) return;


                // The point is already in data coordinates (FindNearestLvcPointAt).
                var xValue = value.Value.X;
                var yValue = value.Value.Y;

                var xValueStr = xValue.ToString("0.0");
                var yValueStr = yValue.ToString("0.0");

                CrosshairTbl.Text = $"x-axis: {xValueStr}, y-axis: {yValueStr}";

            }
        }

        /// <summary>
        /// A click picks the nearest data point; a click on the point already chosen hides the
        /// crosshair on release, unless the mouse moved to another point or the chart was panned or
        /// zoomed while pressed.
        /// </summary>
        private void SetupChartCrosshair()
        {
            Chart.EnableCrosshairOnMouseClicked = true;
            Chart.MouseLeftButtonDown += (o, e) =>
            {
                if (Chart.Visibility != Visibility.Visible || Chart.Canvas == null)
                {
                    return;
                }
                var mouseDownPoint = e.GetPosition(Chart.Canvas);
                var lvcPoint = FindNearestLvcPointAt(mouseDownPoint);

                //do not redraw / hide the crosshair if was clicked around the same visual point
                if (ChartClickedPoint != null && ChartClickedPoint.Value.Equals(lvcPoint))
                {
                    ShouldHideCrosshairOnSameClicked = true;
                }
                else
                {
                    ChartClickedPoint = lvcPoint;
                }
                IsCrosshairTracking = true;
            };
            Chart.MouseMove += (o, e) =>
            {
                if (Chart.CoreChart is not CartesianChartEngine coreCartesianChart) return;


                if (IsCrosshairTracking && e.LeftButton == MouseButtonState.Pressed && ChartClickedPoint != null)
                {
                    var mouseDownPoint = e.GetPosition(Chart.Canvas);

                    //if the cnahrt is panning (mouse down2), or the point is in another visual position,
                    var lvcPoint = FindNearestLvcPointAt(mouseDownPoint);
                    // Moving to another point, or panning or zooming, cancels the hide so the
                    // release keeps the crosshair.
                    if (ChartClickedPoint == null || !ChartClickedPoint.Value.Equals(lvcPoint) || coreCartesianChart.IsZoomingOrPanning)
                    {
                        //then no hidding the crosshair on click pressed is allowed
                        ShouldHideCrosshairOnSameClicked = false;
                    }

                    ChartClickedPoint = lvcPoint;

                }
            };
            Chart.MouseLeftButtonUp += (o, e) =>
            {
                //if the crosshair is clicked more than once on a same visual position, then we hide it.
                if (ShouldHideCrosshairOnSameClicked)
                {
                    ShouldHideCrosshairOnSameClicked = false;
                    ChartClickedPoint = null;
                }

                IsCrosshairTracking = false;
            };

        }

        /// <summary>
        /// Converts each data point to pixels with the axes' scalers and keeps the one with the
        /// smallest horizontal distance to the click. Among points with the same x as the current
        /// best, the vertically closest wins, and equal horizontal distances go to the later point.
        /// Returns null before the axes exist or while either orientation is Unknown.
        /// </summary>
        private LvcPoint? FindNearestLvcPointAt(Point c)
        {
            if (Chart.CoreChart is not CartesianChartEngine)
            {
                return null;
            }

            if (XAxes == null || YAxes == null)
            {
                return null;
            }

            if (!(Chart.CoreChart is CartesianChartEngine cartesian))
                return null;

            if (XAxes.Count == 0 || YAxes.Count == 0)
                return null;

            var xAxis = XAxes[0];
            var yAxis = YAxes[0];

            if (xAxis.Orientation == AxisOrientation.Unknown || yAxis.Orientation == AxisOrientation.Unknown)
                return null;

            var xScale = xAxis.GetNextScaler(cartesian);
            var yScale = yAxis.GetNextScaler(cartesian);

            // Convert default Chart points ( the hidden values used to render the chart) to pixels
            var allLvcPoints = GetAllLineSeriesPoints();

            var bestDistance = double.MaxValue;
            var bestYDistance = double.MaxValue;
            Point? bestPoint = null;

            foreach (var it in allLvcPoints)
            {
                var px = (float)xScale.ToPixels(it.X);
                var py = (float)yScale.ToPixels(it.Y);
                var dx = Point.Subtract(new Point(c.X, 0), new Point(px, 0)).Length;
                var dy = Point.Subtract(new Point(0, c.Y), new Point(0, py)).Length;
                if (bestPoint != null && bestPoint.Value.X == it.X)
                {
                    if (dy > bestYDistance) continue;
                }
                else if (dx > bestDistance)
                {
                    continue;
                }
                bestDistance = dx;
                bestYDistance = dy;

                bestPoint = it;
            }

            if (bestPoint != null)

                return new LvcPoint((float)bestPoint.Value.X, (float)bestPoint.Value.Y);



            return null;
        }

        /// <summary>
        /// Lists index and value pairs: every series for line charts, only the first series for
        /// other styles. Series whose values are not a List of double are skipped; LoadSeries
        /// assigns such lists.
        /// </summary>
        private List<Point> GetAllLineSeriesPoints()
        {
            List<Point> allPoints = new();

            if (XAxes.Count == 0 || YAxes.Count == 0 || Series.Count == 0)
                return allPoints;
            List<ISeries> series;
            if (ChartStyle != TPChartStyle.Line)
            {
                //find the crosshair for the first series only (for performance). As we only support multiple y-series,
                //when the series are bar-charts.

                series = new();
                series.Add(Series[0]);
            }
            else
            {
                series = Series;
            }

            foreach (var s in series)
            {
                if (s is null)
                    continue;

                if (s.Values is not List<double> values)
                    continue;

                for (int i = 0; i < values.Count; i++)
                {
                    allPoints.Add(new Point(i, values[i]));
                }
            }

            return allPoints;
        }
        #endregion

        #region Persist View

        /// <summary>
        /// Extends the grid's options with the tab and chart settings; MinYAxisValue is written
        /// only when set.
        /// </summary>
        public Dictionary<string, object> BuildOptions()
        {
            var tableData = TableData.BuildOptions();
            tableData.Add("ResultTab", ResultTabControl.SelectedIndex);
            tableData.Add("ChartYColumns", ChartYColumns);
            tableData.Add("ChartXColumn", ChartXColumn);
            tableData.Add("ChartStyle", ChartStyle);
            FirstSeriesColor.WriteTo(tableData, "FirstSeriesColor", "FirstSeriesColorIndex");
            tableData.Add("YAxisShowSeparators", YAxisShowSeparators);
            tableData.Add("XAxisShowSeparators", XAxisShowSeparators);
            tableData.Add("ShowYAxisValueOnTop", ShowYAxisValueOnTop);
            tableData.Add("XAxisLabelCounter", XAxisLabelCounter);
            tableData.Add("XAxisLabelRotate", XAxisLabelRotate);
            if (MinYAxisValue.HasValue) tableData.Add("MinYAxisValue", MinYAxisValue.Value);
            return tableData;
        }

        /// <summary>
        /// Takes each value only when it has the expected type, so an int XAxisLabelCounter, for
        /// example, is ignored. MinYAxisValue goes back to null when its key is absent. Nothing is
        /// redrawn here.
        /// </summary>
        public void ApplyOptions(Dictionary<string, object> options)
        {
            if (options.ContainsKey("ResultTab"))
            {
                var resultTab = options["ResultTab"];
                if (resultTab is int index)
                {
                    ResultTabControl.SelectedIndex = index;
                }
            }
            if (options.ContainsKey("ChartYColumns"))
            {
                if (options["ChartYColumns"] is List<string> columns)
                {
                    ChartYColumns = columns;
                }
            }
            if (options.ContainsKey("ChartXColumn"))
            {
                if (options["ChartXColumn"] is string column)
                {
                    ChartXColumn = column;
                }
            }
            if (options.ContainsKey("ChartStyle"))
            {
                var chartStyle = options["ChartStyle"];
                if (chartStyle is TPChartStyle style)
                {
                    ChartStyle = style;
                }
            }
            if (options.ContainsKey("FirstSeriesColor") || options.ContainsKey("FirstSeriesColorIndex"))
            {
                // When neither color key exists, the older FirstSeriesBrush entry is read as a hex
                // color instead.
                FirstSeriesColor = ChartColorSelection.Read(options, "FirstSeriesColor", "FirstSeriesColorIndex", 0);
            }
            else
            {
                object seriesBrush;
                if (options.TryGetValue("FirstSeriesBrush", out seriesBrush) && seriesBrush is SolidColorBrush solidColorBrush)
                {
                    FirstSeriesColor = new ChartColorSelection(ChartColorSelection.GetHex(solidColorBrush), -999);
                }
            }
            if (options.ContainsKey("YAxisShowSeparators"))
            {
                var limits = options["YAxisShowSeparators"];
                if (limits is bool show)
                {
                    YAxisShowSeparators = show;
                }
            }
            if (options.ContainsKey("XAxisShowSeparators"))
            {
                var limits = options["XAxisShowSeparators"];
                if (limits is bool show)
                {
                    XAxisShowSeparators = show;
                }
            }
            if (options.ContainsKey("ShowYAxisValueOnTop"))
            {
                var limits = options["ShowYAxisValueOnTop"];
                if (limits is bool show)
                {
                    ShowYAxisValueOnTop = show;
                }
            }
            if (options.ContainsKey("XAxisLabelCounter"))
            {
                var limit = options["XAxisLabelCounter"];
                if (limit is double value)
                {
                    XAxisLabelCounter = value;
                }
            }
            if (options.ContainsKey("XAxisLabelRotate"))
            {
                var limit = options["XAxisLabelRotate"];
                if (limit is double value)
                {
                    XAxisLabelRotate = value;
                }
            }
            MinYAxisValue = options.ContainsKey("MinYAxisValue")
                ? ParseNullableDoubleOption(options["MinYAxisValue"])
                : null;
        }

        /// <summary>
        /// Cartesian styles use fixed axis captions; pie relabels the buttons for value and label.
        /// </summary>
        void UpdateButtonsOnChartStyles(TPChartStyle style)
        {
            switch (style)
            {
                case TPChartStyle.Line:
                case TPChartStyle.Bar:
                    YAxisButton.Content = "y-axis";
                    XAxisButton.Content = "x-axis";
                    break;
                case TPChartStyle.Pie:
                    YAxisButton.Content = Localizer.Localized("value_lowercase");
                    XAxisButton.Content = Localizer.Localized("label_lowercase");
                    break;
            }
        }
        #endregion

        #region Font
        public void UpdateFont()
        {
            TableData.UpdateFont();
            UpdateResultFont();
        }

        /// <summary>
        /// Applies the editor font settings to the message text; the weight setting also sets
        /// FontStretch.
        /// </summary>
        private void UpdateResultFont()
        {
            var fontStr = AppDelegate.AppSetting.GetEditorFontFamily();
            var fontStyleStr = AppDelegate.AppSetting.GetEditorFontStyle();
            var fontWeightStr = AppDelegate.AppSetting.GetEditorFontWeight();
            var fontSize = AppDelegate.AppSetting.GetEditorFontSize();
            ResultMessage.FontFamily = FontUtils.GetSafeFontFamily(fontStr);
            ResultMessage.FontSize = fontSize;
            ResultMessage.FontStyle = SystemService.GetFontStyle(fontStyleStr);
            ResultMessage.FontWeight = SystemService.GetFontWeight(fontWeightStr);
            ResultMessage.FontStretch = SystemService.GetFontStretch(fontWeightStr);
        }
        #endregion
    }
}
