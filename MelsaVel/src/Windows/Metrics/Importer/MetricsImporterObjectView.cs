/*
 * A fixed-height canvas card that imports a file into a database on a background task and reports
 * progress, completion, cancellation or failure to its controller on the UI thread. A run starts
 * from the refresh button for non-event cards, from OnEvent for Event cards, or from the base
 * refresh cycle through BeforeRefresh and then RefreshAsync. StartImportFromUi resolves the
 * database, builds the config from the controller and checks safe mode before calling
 * ExecuteImport. ExecuteImport records a new job id and session under ImportSync. Each progress,
 * completion, cancel or fail callback first checks that pair, so a stopped or replaced run cannot
 * change state or the UI.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Workspace;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics.Importer
{
    /// <summary>
    /// Holds at most one active import, identified by the pair ActiveImportJobId and
    /// ActiveImportSession, and both are read and written only under ImportSync.
    /// </summary>
    public class MetricsImporterObjectView : MetricsObjectView
    {
        /// <summary>
        /// Used for the controller's min and max height, the card lock and the serialized height,
        /// so the card keeps this height through load and save.
        /// </summary>
        private const double FixedHeight = 136;
        /// <summary>
        /// Progress is shown once the count has moved at least this much since the last shown
        /// value, or once ProgressUpdateIntervalMs has passed. For example, with 2000 shown at 0
        /// ms, a report of 2500 at 100 ms is dropped, 3000 at 120 ms is shown by count, and 2600 at
        /// 300 ms is shown by time.
        /// </summary>
        private const long ProgressUpdateCountInterval = 1000;
        private const int ProgressUpdateIntervalMs = 250;
        /// <summary>
        /// Read and cleared in the first content.Loaded, so the editor opens automatically at most
        /// once.
        /// </summary>
        private bool ShouldShowEditorOnLoad;
        private MetricsImporterConfig ActiveImportConfig;
        private MetricsImporterRunSession ActiveImportSession;
        /// <summary>
        /// Guards the job id, session and progress-throttle fields, which are also reached from the
        /// background import task.
        /// </summary>
        private readonly object ImportSync = new object();
        /// <summary>
        /// An empty string means no import is active.
        /// </summary>
        private string ActiveImportJobId = "";
        private long LastProgressCount;
        /// <summary>
        /// MinValue makes the first progress report pass the time check.
        /// </summary>
        private DateTime LastProgressUpdateTime = DateTime.MinValue;

        public MetricsImporterObjectView(DatabaseService databaseSv, MetricsObject metricsObject, bool showEditor)
            : base(databaseSv, metricsObject)
        {
            SetResourceReference(StyleProperty, typeof(FlowCanvasItem));
            ShouldShowEditorOnLoad = showEditor;

            var content = new MetricsImporterController(databaseSv, Setting, metricsObject);
            content.MinHeight = FixedHeight;
            content.MaxHeight = FixedHeight;
            SetContent(content);
            LockCardHeight(FixedHeight);
            IsConnectorEnabled = true;
            Loaded += DisableVerticalResizeHandlesForFixedHeight;

            content.Loaded += (o, e) =>
            {
                if (ShouldShowEditorOnLoad)
                {
                    ShouldShowEditorOnLoad = false;
                    content.ShowEditing();
                }
            };

            // IsEditing follows the popup's open state, and OnEvent skips imports while it is
            // true.
            content.EditPopup.Opened += (o, e) => Setting.IsEditing = true;
            content.EditPopup.Closed += (o, e) => Setting.IsEditing = false;
            // Closing the editor also deselects the card on its canvas, if it is on one.
            content.EditPopup.Closed += (o, e) =>
            {
                var canvas = GetCanvas();
                canvas?.Deselect(this);
            };

            content.RefreshBtn.Click += (o, e) => RunManualImport();
            content.StopImportRequested += (o, e) => StopActiveImport();
        }

        internal override bool IsDatabaseConsumer => true;

        protected override void ApplyDatabaseService(DatabaseService databaseSv)
        {
            // The controller gets the new service too, so its own queries and previews use the
            // same connection.
            base.ApplyDatabaseService(databaseSv);
            (Content as MetricsImporterController)?.UpdateDatabaseService(databaseSv);
        }

        public override void SetObjectData(Dictionary<string, object> data)
        {
            base.SetObjectData(data);
            // Re-locked after the base restores saved data, so the fixed height wins over whatever
            // size the base applied.
            LockCardHeight(FixedHeight);

            // A missing or non-string event_type falls back to Event, and the check below also
            // maps an unrecognized Unknown to Event.
            if (data.ContainsKey("event_type") && data["event_type"] is string eventType)
            {
                Setting.EventType = eventType.ToMetricsEventType();
            }
            else
            {
                Setting.EventType = MetricsEventType.Event;
            }

            if (Setting.EventType == MetricsEventType.Unknown)
            {
                Setting.EventType = MetricsEventType.Event;
            }
            // Set only after EventType is normalized, so it is never derived from Unknown.
            Setting.RefreshRate = Setting.EventType == MetricsEventType.Event ? -1 : -2;

            if (Content is MetricsImporterController content)
            {
                // The controller restores its importer fields from the same dictionary.
                content.LoadObjectData(data);
            }
        }

        public override Dictionary<string, object> GetObjectData()
        {
            var dict = base.GetObjectData();
            // The saved height is always FixedHeight, whatever the card's current size.
            SetSerializedHeight(dict, FixedHeight);

            if (Content is MetricsImporterController content)
            {
                // Importer keys overwrite base keys that share the same name.
                foreach (var item in content.GetImporterData())
                {
                    dict[item.Key] = item.Value;
                }
            }

            return dict;
        }

        internal void RunManualImport()
        {
            // Ignores the request while a run is in progress, so repeated clicks do not start
            // overlapping imports.
            if (Setting.IsRefreshing)
            {
                return;
            }

            // Event cards import only when an event fires, so a manual refresh only shows a
            // message.
            if (Setting.EventType == MetricsEventType.Event)
            {
                (Content as MetricsImporterController)?.ShowMessage(Localizer.Localized("Refresh_on_Event_only"), "");
                return;
            }

            StartImportFromUi();
        }

        internal override void BeforeRefresh()
        {
            // First half of the base refresh cycle: the config is captured here so that
            // RefreshAsync can run it later.
            RefreshResolvedDatabaseService();

            if (Content is not MetricsImporterController content)
            {
                return;
            }

            ActiveImportConfig = content.BuildImportConfig();
            content.PrepareForImport();
        }

        internal override void ShowStatus(string status)
        {
            RunOnUi(() =>
            {
                if (Content is MetricsImporterController content)
                {
                    content.StatusTbl.Text = status;
                }
            });
        }

        /// <summary>
        /// ignoreEditing is not used, and every message is shown with the Error style.
        /// </summary>
        internal override void UpdateMessage(string message, bool ignoreEditing)
        {
            RunOnUi(() =>
            {
                if (Content is MetricsImporterController content)
                {
                    content.ShowMessage(message, "Error");
                }
            });
        }

        internal override void RefreshAsync()
        {
            // Stays null until BeforeRefresh or StartImportFromUi has stored a config.
            var config = ActiveImportConfig;
            if (config == null)
            {
                FailBeforeImportStarts(Localizer.Localized("Importer_settings_not_ready"));
                return;
            }

            ExecuteImport(config);
        }

        internal override void OnEvent(Dictionary<string, object> variables)
        {
            if (Setting.EventType != MetricsEventType.Event)
            {
                return;
            }

            // No import starts while the card is being edited, stopped, on a stopped board, or
            // already running.
            if (Setting.IsEditing || Setting.StopRefresh || IsBoardStopRefresh || Setting.IsRefreshing)
            {
                return;
            }

            StartImportFromUi();
        }

        /// <summary>
        /// The event variables are not used, so an event refresh follows the same path as a timed
        /// one.
        /// </summary>
        internal override void RefreshEventAsync(Dictionary<string, object> variables)
        {
            RefreshAsync();
        }

        private void StartImportFromUi()
        {
            RefreshResolvedDatabaseService();
            // A failure to resolve the database is reported with its error text before any
            // controller state changes.
            if (!TryGetActiveDatabaseService(out var databaseSv, out var databaseError) || databaseSv == null)
            {
                FailBeforeImportStarts(databaseError);
                return;
            }

            if (Content is not MetricsImporterController content)
            {
                return;
            }

            MetricsImporterConfig config;
            try
            {
                // BuildImportConfig may throw for incomplete settings, and its message is shown on
                // the card.
                config = content.BuildImportConfig();
            }
            catch (Exception ex)
            {
                FailBeforeImportStarts(ex.Message);
                return;
            }

            // Runs after the config is built, so a rejected query leaves ActiveImportConfig and
            // IsRefreshing unchanged.
            if (!ValidateSafeMode(databaseSv, content))
            {
                FailBeforeImportStarts(Localizer.Localized("AI_Safe_Mode_rejected_query_execution"));
                return;
            }

            ActiveImportConfig = config;
            content.PrepareForImport();
            // Set before the launch, so the IsRefreshing guards in RunManualImport and OnEvent
            // ignore further requests.
            Setting.IsRefreshing = true;
            ExecuteImport(config);
        }

        private bool ValidateSafeMode(DatabaseService databaseSv, MetricsImporterController controller)
        {
            // Without a window no confirmation dialog can be shown, so the run is allowed only
            // when the connection's SafeMode is 0.
            var window = Window.GetWindow(controller);
            if (window == null)
            {
                return databaseSv.connection.SafeMode == 0;
            }

            return SafeMode.Validate(
                controller.SafeModeQuery(),
                databaseSv,
                window,
                true,
                (IReadOnlyList<NoWhereWarning.Flagged>)null,
                "Run");
        }

        private void ExecuteImport(MetricsImporterConfig config)
        {
            // One upper-case GUID is both this run's job id and the base ResponseUUID, and every
            // stop or failure path replaces ResponseUUID afterwards.
            var responseUUID = Guid.NewGuid().ToString().ToUpper();
            ResponseUUID = responseUUID;

            // Checked again here because the RefreshAsync path reaches ExecuteImport without going
            // through StartImportFromUi.
            if (!TryGetActiveDatabaseService(out var databaseSv, out var databaseError) || databaseSv == null)
            {
                FailBeforeImportStarts(databaseError);
                return;
            }

            MetricsImporterRunSession session;
            try
            {
                // A failure here is reported before the job is registered, so there is no active
                // job to clear.
                session = new MetricsImporterRunSession(config.FilePath);
            }
            catch (Exception ex)
            {
                FailBeforeImportStarts(ex.Message);
                return;
            }

            // Replaces any previous job, so the previous run's later callbacks fail the id and
            // session checks and are ignored.
            lock (ImportSync)
            {
                ActiveImportJobId = responseUUID;
                ActiveImportSession = session;
                LastProgressCount = 0;
                LastProgressUpdateTime = DateTime.MinValue;
            }

            RunOnUi(() =>
            {
                if (Content is MetricsImporterController content)
                {
                    content.ShowImporting(session.FilePath);
                }
            });

            // The callback captures this run's id and session, so UpdateImportProgress can drop
            // reports from a stopped or replaced run.
            var progress = new Progress<MetricsImporterProgress>(value => UpdateImportProgress(responseUUID, session, value));
            // Not awaited: every outcome is routed to the complete, cancel or fail method, and
            // OperationCanceledException, such as the one from ThrowIfCancelled, counts as a
            // cancel.
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await MetricsImporterService.ImportAsync(databaseSv, config, session, progress);
                    CompleteImportJob(responseUUID, session, result);
                }
                catch (OperationCanceledException)
                {
                    CancelImportJob(responseUUID, session);
                }
                catch (Exception ex)
                {
                    FailImportJob(responseUUID, session, ex.Message);
                }
            });
        }

        /// <summary>
        /// Clears the job under the lock before cancelling, so the background task's later callback
        /// finds no match and only this method updates the UI.
        /// </summary>
        private void StopActiveImport()
        {
            MetricsImporterRunSession session;
            lock (ImportSync)
            {
                session = ActiveImportSession;
                ActiveImportSession = null;
                ActiveImportJobId = "";
            }

            ResponseUUID = Guid.NewGuid().ToString().ToUpper();
            // Cancellation is cooperative: the session only sets a flag, and the import stops when
            // it next checks it.
            session?.Cancel();

            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsImporterController content)
                {
                    content.ShowCancelled();
                }
            });
        }

        /// <summary>
        /// Removing the card stops any running import so it cannot report to a removed view.
        /// </summary>
        internal override void PrepareForRemoval()
        {
            StopActiveImport();
        }

        /// <summary>
        /// Used when no job has been registered yet, so nothing is cleared. A blank message is
        /// shown as "Error".
        /// </summary>
        private void FailBeforeImportStarts(string message)
        {
            ResponseUUID = Guid.NewGuid().ToString().ToUpper();
            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsImporterController content)
                {
                    content.ShowMessage(string.IsNullOrWhiteSpace(message) ? "Error" : message, "Error");
                }
            });
        }

        /// <summary>
        /// Returns silently if a stop or newer run has already cleared or replaced this job.
        /// </summary>
        private void CancelImportJob(string jobId, MetricsImporterRunSession session)
        {
            if (!ClearActiveImportJob(jobId, session))
            {
                return;
            }

            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsImporterController content)
                {
                    content.ShowCancelled();
                }
            });
        }

        private void FailImportJob(string jobId, MetricsImporterRunSession session, string message)
        {
            if (!ClearActiveImportJob(jobId, session))
            {
                return;
            }

            ResponseUUID = Guid.NewGuid().ToString().ToUpper();
            // Marks the failed session cancelled as well, so IsActiveImportJob treats it as
            // inactive.
            session.Cancel();

            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsImporterController content)
                {
                    content.ShowMessage(string.IsNullOrWhiteSpace(message) ? "Error" : message, "Error");
                }
            });
        }

        private void CompleteImportJob(string jobId, MetricsImporterRunSession session, MetricsImporterRunResult result)
        {
            if (!ClearActiveImportJob(jobId, session))
            {
                return;
            }

            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsImporterController content)
                {
                    // The completion message uses the file path kept in the session and the count
                    // and unit from the service result.
                    content.ShowImported(session.FilePath, result.Count, result.Unit);
                }
            });
        }

        /// <summary>
        /// Filters twice: under the lock to throttle, then again on the UI thread, because the job
        /// may stop between the report and the queued update.
        /// </summary>
        private void UpdateImportProgress(string jobId, MetricsImporterRunSession session, MetricsImporterProgress progress)
        {
            var now = DateTime.UtcNow;
            lock (ImportSync)
            {
                if (ActiveImportJobId != jobId || ActiveImportSession != session)
                {
                    return;
                }

                // Skipped only when both limits are unmet, so either enough rows or enough elapsed
                // time lets an update through.
                if (progress.Count - LastProgressCount < ProgressUpdateCountInterval
                    && (now - LastProgressUpdateTime).TotalMilliseconds < ProgressUpdateIntervalMs)
                {
                    return;
                }

                LastProgressCount = progress.Count;
                LastProgressUpdateTime = now;
            }

            RunOnUi(() =>
            {
                if (!IsActiveImportJob(jobId, session))
                {
                    return;
                }

                if (Content is MetricsImporterController content)
                {
                    content.UpdateImportProgress(progress.Count, progress.Unit);
                }
            });
        }

        private bool IsActiveImportJob(string jobId, MetricsImporterRunSession session)
        {
            lock (ImportSync)
            {
                // A cancelled session counts as inactive even while its id and session still
                // match.
                return ActiveImportJobId == jobId && ActiveImportSession == session && !session.IsCancelled;
            }
        }

        /// <summary>
        /// The check and clear happen in one locked step, so only the first of complete, cancel,
        /// fail or stop wins for a given job.
        /// </summary>
        private bool ClearActiveImportJob(string jobId, MetricsImporterRunSession session)
        {
            lock (ImportSync)
            {
                if (ActiveImportJobId != jobId || ActiveImportSession != session)
                {
                    return false;
                }

                ActiveImportSession = null;
                ActiveImportJobId = "";
                return true;
            }
        }

        /// <summary>
        /// Drops the action once dispatcher shutdown has begun, runs it inline when already on the
        /// UI thread, and otherwise queues it.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                action.Invoke();
                return;
            }

            try
            {
                // BeginInvoke failures during shutdown are swallowed, so a closing window cannot
                // throw into the import task.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }
            catch (TaskCanceledException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Settings snapshot built by the controller and passed to MetricsImporterService.ImportAsync.
    /// It defaults to UTF-8, a comma delimiter, double-quote quoting and a header first line.
    /// </summary>
    internal sealed class MetricsImporterConfig
    {
        public string FilePath { get; set; } = "";
        public MetricsImporterFormat Format { get; set; }
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public string EncodingName { get; set; } = "utf8";
        public bool CreateTable { get; set; }
        public string CsvDelimiter { get; set; } = ",";
        public char CsvQuote { get; set; } = '"';
        public bool CsvFirstLineIsHeader { get; set; } = true;
        public string Schema { get; set; } = "";
        public SQLItem Item { get; set; }
        public List<ColumnInterface> SourceColumns { get; set; } = new List<ColumnInterface>();
        public List<RowInterface> PreviewRows { get; set; } = new List<RowInterface>();
        public List<ColumnInterface> TableColumns { get; set; } = new List<ColumnInterface>();
        public List<int> MappingIndices { get; set; } = new List<int>();
        public List<string> MappingValues { get; set; } = new List<string>();
        public int MatchMode { get; set; }
        public SQLOnDuplicate OnDuplicate { get; set; }
        public int MapType { get; set; } = 5;
        public string SqlPreviewText { get; set; } = "";
        public JsonImportScanResult CachedJson { get; set; }
    }

    internal sealed class MetricsImporterPreviewData
    {
        public List<ColumnInterface> Columns { get; set; } = new List<ColumnInterface>();
        public List<RowInterface> Rows { get; set; } = new List<RowInterface>();
        public JsonImportScanResult JsonScan { get; set; }
    }

    /// <summary>
    /// The count and unit the service returns and ShowImported displays. The unit defaults to
    /// "rows".
    /// </summary>
    internal sealed class MetricsImporterRunResult
    {
        public long Count { get; set; }
        public string Unit { get; set; } = "rows";
    }

    /// <summary>
    /// Cancellation token shared between the UI thread and the import task. The flag is volatile so
    /// that the task sees a Cancel made on another thread.
    /// </summary>
    internal sealed class MetricsImporterRunSession
    {
        private volatile bool Cancelled;

        public MetricsImporterRunSession(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
        public bool IsCancelled => Cancelled;

        public void Cancel()
        {
            Cancelled = true;
        }

        /// <summary>
        /// Turns the flag into OperationCanceledException, which ExecuteImport maps to
        /// CancelImportJob.
        /// </summary>
        public void ThrowIfCancelled()
        {
            if (Cancelled)
            {
                throw new OperationCanceledException();
            }
        }
    }

    /// <summary>
    /// Read-only snapshot, so a queued UI update shows the values of the report that created it.
    /// </summary>
    internal sealed class MetricsImporterProgress
    {
        public MetricsImporterProgress(long count, string unit)
        {
            Count = count;
            Unit = unit;
        }

        public long Count { get; }
        public string Unit { get; }
    }
}
