/*
 * Runs a SQL query on a canvas card and streams its result rows into a file, either as a plain
 * stream or as a gzip-compressed SQL dump, while showing progress, completion, failure or
 * cancellation on the card. A run starts manually or from a board event. BeforeRefresh takes a
 * snapshot of the query and export settings on the UI thread. A background task then queues the
 * query on the database service, whose chunked callbacks feed rows into a stream session. Each run
 * is tied to an identity kept under a shared lock, so late callbacks from a stopped or replaced
 * run are ignored. Target paths come from the folder, file-name patterns, format and duplicate
 * rules in the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using MelsaVel.Source;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Workspace;
using RalraRa;
using MelsaVel.Source.Tokenizers;

namespace MelsaVel.Source.Windows.Metrics.Exporter
{
    /// <summary>
    /// Canvas card with a fixed height that owns at most one plain export (job id plus session) and
    /// one gzip export job at a time, both guarded by ExportSync.
    /// </summary>
    public class MetricsExporterObjectView : MetricsObjectView
    {
        /// <summary>
        /// The card height in pixels, used as the controller's min and max height and in the saved
        /// layout data.
        /// </summary>
        private const double FixedHeight = 136;
        /// <summary>
        /// Progress is pushed to the UI once at least this many rows have arrived since the last
        /// push, or once enough time has passed (see below).
        /// </summary>
        private const long ProgressUpdateRowsInterval = 5000;
        /// <summary>
        /// Minimum gap in milliseconds between progress pushes when fewer than the row interval
        /// have arrived. Either threshold alone triggers an update.
        /// </summary>
        private const int ProgressUpdateIntervalMs = 250;

        /// <summary>
        /// One-shot flag: the editor opens on the first controller Loaded event only, and is then
        /// cleared so a later reload does not reopen it.
        /// </summary>
        private bool ShouldShowEditorOnLoad = false;
        /// <summary>
        /// Snapshot of the exporter settings taken on the UI thread in BeforeRefresh. Background
        /// export code reads this instead of the controls.
        /// </summary>
        private MetricsExporterConfig ActiveExportConfig = null;
        /// <summary>
        /// The session and job id of the running plain export. They are read and written together
        /// under ExportSync, and a result callback counts only while both still match its own.
        /// </summary>
        private MetricsExporterStreamSession ActiveExportSession = null;
        private readonly object ExportSync = new object();
        private string ActiveExportJobId = "";
        /// <summary>
        /// Row count and UTC time of the last progress push for the plain export. They are reset
        /// per job, and MinValue makes the first chunk always report.
        /// </summary>
        private long LastProgressRows = 0;
        private DateTime LastProgressUpdateTime = DateTime.MinValue;
        /// <summary>
        /// The running gzip export, or null. It is cleared when the job reports its finish or when
        /// it is aborted.
        /// </summary>
        private GzipExportJob ActiveGzipExportJob = null;

        public MetricsExporterObjectView(DatabaseService databaseSv, MetricsObject metricsObject, bool showEditor) : base(databaseSv, metricsObject)
        {
            // Uses the shared canvas item style looked up as a resource, so the card looks like
            // the other canvas items.
            this.SetResourceReference(FlowCanvasItem.StyleProperty, typeof(FlowCanvasItem));
            this.ShouldShowEditorOnLoad = showEditor;

            // The controller is pinned to FixedHeight in both directions, and LockCardHeight
            // applies the same value to the card, so the card cannot be resized vertically.
            var content = new MetricsExporterController(databaseSv, Setting, metricsObject)
            {
                MinHeight = FixedHeight,
                MaxHeight = FixedHeight
            };
            SetContent(content);
            LockCardHeight(FixedHeight);
            IsConnectorEnabled = true;

            this.Loaded += DisableVerticalResizeHandlesForFixedHeight;
            content.Loaded += (o, e) =>
            {
                if (ShouldShowEditorOnLoad)
                {
                    ShouldShowEditorOnLoad = false;
                    content.ShowEditing();
                }
            };
            // IsEditing is true while the edit popup is open. OnEvent skips event-driven exports
            // during that time.
            content.EditPopup.Opened += (o, e) =>
            {
                Setting.IsEditing = true;
            };
            content.EditPopup.Closed += (o, e) =>
            {
                Setting.IsEditing = false;
            };
            // Closing the editor also deselects this card on its canvas, if it is placed on one.
            content.EditPopup.Closed += (o, e) =>
            {
                FlowCanvas canvas = GetCanvas();
                canvas?.Deselect(this);
            };
            content.RefreshBtn.Click += (o, e) => RunManualExport();
            content.StopExportRequested += (o, e) => StopActiveExport();
        }

        internal override bool IsDatabaseConsumer => true;

        protected override void ApplyDatabaseService(DatabaseService databaseSv)
        {
            base.ApplyDatabaseService(databaseSv);
            (Content as MetricsExporterController)?.UpdateDatabaseService(databaseSv);
        }

        /// <summary>
        /// Restores saved state. The event type falls back to Event when it is missing, not a
        /// string, or parses to None. RefreshRate is then set to -1 for Event and -2 for any other
        /// type.
        /// </summary>
        public override void SetObjectData(Dictionary<string, object> data)
        {
            base.SetObjectData(data);
            // Re-applied after base.SetObjectData, so saved data cannot change the fixed card
            // height.
            LockCardHeight(FixedHeight);

            if (data.ContainsKey("event_type") && data["event_type"] is string eventType)
            {
                Setting.EventType = eventType.ToMetricsEventType();
            }
            else
            {
                Setting.EventType = MetricsEventType.Event;
            }
            if (Setting.EventType == MetricsEventType.None)
            {
                Setting.EventType = MetricsEventType.Event;
            }
            Setting.RefreshRate = Setting.EventType == MetricsEventType.Event ? -1 : -2;

            (Content as MetricsExporterController)?.LoadObjectData(data);
        }

        /// <summary>
        /// Returns the base card data with the height forced to FixedHeight. Exporter settings from
        /// the controller overwrite any base key with the same name.
        /// </summary>
        public override Dictionary<string, object> GetObjectData()
        {
            var data = base.GetObjectData();
            SetSerializedHeight(data, FixedHeight);

            if (Content is MetricsExporterController content)
            {
                foreach (var item in content.GetExporterData())
                {
                    data[item.Key] = item.Value;
                }
            }

            return data;
        }

        /// <summary>
        /// Manual button path. It does nothing while an export is already running, and it refuses
        /// with a message when the card is set to export on events only.
        /// </summary>
        internal void RunManualExport()
        {
            if (Setting.IsRefreshing) return;
            if (Setting.EventType == MetricsEventType.Event)
            {
                if (Content is MetricsExporterController content)
                {
                    content.ShowMessage(Localizer.Localized("Refresh_on_Event_only"), "");
                }
                return;
            }

            // Status, the settings snapshot and the IsRefreshing flag are all set on the calling
            // thread before the background task starts. A second click therefore hits the
            // IsRefreshing guard.
            UpdateStatus(Localizer.Localized("Loading_dots"));
            BeforeRefresh();
            Setting.IsRefreshing = true;

            Task.Run(() =>
            {
                RefreshAsync();
            });
        }

        /// <summary>
        /// Runs on the UI thread before each export. It copies the editor's query text into
        /// Setting.Query, builds the config snapshot, and lets the controller reset its export
        /// display. If Content is not the exporter controller, only the database service is
        /// refreshed.
        /// </summary>
        internal override void BeforeRefresh()
        {
            RefreshResolvedDatabaseService();
            if (!(Content is MetricsExporterController content)) return;
            Setting.Query = content.EditorController.QueryEditor.Text;
            ActiveExportConfig = content.BuildExportConfig();
            content.PrepareForExport();
        }

        internal override void ShowStatus(string status)
        {
            RunOnUi(() =>
            {
                if (Content is MetricsExporterController content)
                {
                    content.StatusTbl.Text = status;
                }
            });
        }

        /// <summary>
        /// Every message is shown with the "Error" title, and ignoreEditing has no effect here.
        /// </summary>
        internal override void UpdateMessage(string message, bool ignoreEditing)
        {
            RunOnUi(() =>
            {
                if (Content is MetricsExporterController content)
                {
                    content.ShowMessage(message, "Error");
                }
            });
        }

        /// <summary>
        /// Background entry for a manual run. A blank query ends the run with "NO QUERY" before any
        /// file is created.
        /// </summary>
        internal override void RefreshAsync()
        {
            if (string.IsNullOrWhiteSpace(Setting.Query))
            {
                FailBeforeExportStarts("NO QUERY");
                return;
            }

            ExecuteExporterQuery(Setting.Query);
        }

        /// <summary>
        /// Shared by manual and event runs. It resolves the database service and the config
        /// snapshot, picks the gzip path for SQL with compression, and otherwise creates the stream
        /// session. The new id becomes both ResponseUUID and the active job id. Any failure before
        /// the query is queued resets the card through FailBeforeExportStarts.
        /// </summary>
        private void ExecuteExporterQuery(string query)
        {
            string responseUUID = Guid.NewGuid().ToString().ToUpper();
            ResponseUUID = responseUUID;

            if (!TryGetActiveDatabaseService(out DatabaseService databaseSv, out string error) || databaseSv == null)
            {
                FailBeforeExportStarts(error);
                return;
            }

            MetricsExporterConfig config = ActiveExportConfig;
            if (config == null)
            {
                FailBeforeExportStarts("Exporter settings are not ready.");
                return;
            }

            // SQL with gzip goes through GzipExportJob, which has its own stop and abort handling.
            // The plain path below covers CSV, JSON, EXCEL and uncompressed SQL.
            if (config.Format == MetricsExporterFormat.SQL && config.SqlCompressGzip)
            {
                ExecuteGzipExporterQuery(databaseSv, query, config);
                return;
            }

            MetricsExporterStreamSession session;
            try
            {
                // Path building and session creation can throw, for example on a bad folder or
                // name. The message is then shown and nothing is registered as active.
                string filePath = MetricsExporterService.BuildTargetPath(databaseSv, config);
                session = new MetricsExporterStreamSession(databaseSv, config, filePath);
            }
            catch (Exception e)
            {
                FailBeforeExportStarts(e.Message);
                return;
            }

            // The job is registered before the query is queued, so the first result chunk already
            // finds itself active.
            lock (ExportSync)
            {
                ActiveExportJobId = responseUUID;
                ActiveExportSession = session;
                LastProgressRows = 0;
                LastProgressUpdateTime = DateTime.MinValue;
            }

            RunOnUi(() =>
            {
                if (Content is MetricsExporterController content)
                {
                    content.ShowExporting(session.FilePath);
                }
            });

            databaseSv.Queue.Enqueue(() =>
            {
                try
                {
                    // The callback may fire many times with finished=false and partial rows, and
                    // then once with finished=true. Each call is checked against the job id and
                    // session captured here.
                    databaseSv.ExecuteQuery(
                        new QueryParams(query, QueryType.Data, "", null, Drivers.SQL.Base.QuerySyntax.Command),
                        (finished, res) => HandleExportResult(responseUUID, session, finished, res)
                    );
                }
                catch (Exception e)
                {
                    FailExportJob(responseUUID, session, e.Message);
                }
            });
        }

        /// <summary>
        /// Handles one result chunk of the plain export. A chunk is dropped if the job was stopped,
        /// replaced or cancelled. The session starts on the first chunk that has columns, and rows
        /// are appended after that. On the final chunk the export succeeds only if the session
        /// started and wrote at least one row. Any exception fails the job.
        /// </summary>
        private void HandleExportResult(string jobId, MetricsExporterStreamSession session, bool finished, QueryResultInterface res)
        {
            if (!IsActiveExportJob(jobId, session)) return;

            try
            {
                if (res == null)
                {
                    // A null result is ignored while more chunks are expected. It counts as an
                    // error only when it is the final chunk.
                    if (finished) FailExportJob(jobId, session, "Error");
                    return;
                }

                if (res.Status != QueryStatus.Success)
                {
                    FailExportJob(jobId, session, string.IsNullOrWhiteSpace(res.Message) ? "Error" : res.Message);
                    return;
                }

                var columns = res.Columns ?? new List<ColumnInterface>();
                if (!session.HasStarted && columns.Count > 0)
                {
                    session.Start(columns);
                }

                var rows = res.Rows ?? new List<RowInterface>();
                if (rows.Count > 0)
                {
                    // Rows that arrive before any column list cannot be written, because Start was
                    // never called for this session.
                    if (!session.HasStarted)
                    {
                        FailExportJob(jobId, session, "No data to export");
                        return;
                    }

                    session.AppendRows(rows);
                    UpdateExportProgress(jobId, session);
                }

                if (!finished) return;

                if (!session.HasStarted)
                {
                    FailExportJob(jobId, session, "No data to export");
                    return;
                }

                // A result with columns but zero rows still ends as "No data to export", so an
                // empty file is not reported as a success.
                if (session.RowsCount == 0)
                {
                    FailExportJob(jobId, session, "No data to export");
                    return;
                }

                session.Complete();
                CompleteExportJob(jobId, session);
            }
            catch (Exception e)
            {
                FailExportJob(jobId, session, e.Message);
            }
        }

        /// <summary>
        /// Event trigger. It runs only for Event-type cards, and is skipped while editing, while
        /// refresh is stopped on the card or board, or while an export is already running.
        /// </summary>
        internal override void OnEvent(Dictionary<string, object> variables)
        {
            if (Setting.EventType != MetricsEventType.Event) return;
            if (Setting.IsEditing || Setting.StopRefresh || IsBoardStopRefresh || Setting.IsRefreshing)
            {
                return;
            }

            UpdateStatus(Localizer.Localized("Loading_dots"));
            BeforeRefresh();
            Setting.IsRefreshing = true;

            Task.Run(() =>
            {
                RefreshEventAsync(variables);
            });
        }

        /// <summary>
        /// The query is built on the UI thread, because Setting.Query is read there. If the
        /// dispatcher is shutting down, the action is skipped, query stays empty, and the run fails
        /// with "NO QUERY".
        /// </summary>
        internal override void RefreshEventAsync(Dictionary<string, object> variables)
        {
            if (Setting.EventType != MetricsEventType.Event)
            {
                RunOnUi(() => { Setting.IsRefreshing = false; });
                return;
            }

            string query = "";
            RunOnUiSync(() => query = ApplyVariables(Setting.Query, variables));

            if (string.IsNullOrWhiteSpace(query))
            {
                FailBeforeExportStarts("NO QUERY");
                return;
            }

            ExecuteExporterQuery(query);
        }

        /// <summary>
        /// Stop button. A running gzip job is stopped gracefully and keeps the rows written so far.
        /// Otherwise the plain session is detached under the lock, so its pending callbacks no
        /// longer match, then cancelled and disposed on the thread pool. The card then shows the
        /// cancelled state.
        /// </summary>
        private void StopActiveExport()
        {
            if (StopActiveGzipExport()) return;

            MetricsExporterStreamSession session;
            lock (ExportSync)
            {
                session = ActiveExportSession;
                ActiveExportSession = null;
                ActiveExportJobId = "";
            }

            // ResponseUUID is replaced with a fresh value, so it no longer equals the id of the
            // stopped run.
            ResponseUUID = Guid.NewGuid().ToString().ToUpper();
            session?.Cancel();
            if (session != null)
            {
                Task.Run(() => session.Dispose());
            }

            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsExporterController content)
                {
                    content.ShowCancelled();
                }
            });
        }

        /// <summary>
        /// Removal aborts a gzip job without any UI report. If no gzip job is running, it falls
        /// back to the normal stop, which also updates the card.
        /// </summary>
        internal override void PrepareForRemoval()
        {
            if (AbortActiveGzipExport()) return;
            StopActiveExport();
        }

        /// <summary>
        /// Resets the card when a run ends before any session is registered, so there is nothing to
        /// cancel or dispose.
        /// </summary>
        private void FailBeforeExportStarts(string message)
        {
            ResponseUUID = Guid.NewGuid().ToString().ToUpper();
            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsExporterController content)
                {
                    content.ShowMessage(string.IsNullOrWhiteSpace(message) ? "Error" : message, "Error");
                }
            });
        }

        /// <summary>
        /// Only the first caller that still owns the job gets past ClearActiveExportJob. Later
        /// calls for the same or a stale job return without touching the session or the UI.
        /// </summary>
        private void FailExportJob(string jobId, MetricsExporterStreamSession session, string message)
        {
            if (!ClearActiveExportJob(jobId, session)) return;

            ResponseUUID = Guid.NewGuid().ToString().ToUpper();
            session.Cancel();
            Task.Run(() => session.Dispose());
            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsExporterController content)
                {
                    content.ShowMessage(string.IsNullOrWhiteSpace(message) ? "Error" : message, "Error");
                }
            });
        }

        /// <summary>
        /// If the job was cleared meanwhile, for example by Stop, the finished session is still
        /// disposed here, but no success is reported.
        /// </summary>
        private void CompleteExportJob(string jobId, MetricsExporterStreamSession session)
        {
            if (!ClearActiveExportJob(jobId, session))
            {
                session.Dispose();
                return;
            }

            // File path and row count are read before Dispose, because the UI lambda runs later.
            string filePath = session.FilePath;
            long rowsCount = session.RowsCount;
            session.Dispose();

            RunOnUi(() =>
            {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                if (Content is MetricsExporterController content)
                {
                    content.ShowExported(filePath, rowsCount);
                }
            });
        }

        /// <summary>
        /// Throttles progress for the plain export. Example: the last push was at 0 rows; 3000 rows
        /// 100 ms later are skipped because both thresholds are missed; 6000 rows 150 ms later are
        /// pushed because 6000 - 0 ≥ 5000. The thresholds are checked and updated under ExportSync.
        /// </summary>
        private void UpdateExportProgress(string jobId, MetricsExporterStreamSession session)
        {
            long rowsCount = session.RowsCount;
            DateTime now = DateTime.UtcNow;
            lock (ExportSync)
            {
                if (ActiveExportJobId != jobId || !ReferenceEquals(ActiveExportSession, session))
                {
                    return;
                }

                if (rowsCount - LastProgressRows < ProgressUpdateRowsInterval &&
                    (now - LastProgressUpdateTime).TotalMilliseconds < ProgressUpdateIntervalMs)
                {
                    return;
                }

                LastProgressRows = rowsCount;
                LastProgressUpdateTime = now;
            }

            RunOnUi(() =>
            {
                // Checked again on the UI thread, because the job may have been stopped between
                // queuing and running this update.
                if (!IsActiveExportJob(jobId, session)) return;
                if (Content is MetricsExporterController content)
                {
                    content.UpdateExportProgress(rowsCount);
                }
            });
        }

        private bool IsActiveExportJob(string jobId, MetricsExporterStreamSession session)
        {
            lock (ExportSync)
            {
                // A job counts as active only while its id and session are both current and the
                // session has not been cancelled.
                return ActiveExportJobId == jobId &&
                       ReferenceEquals(ActiveExportSession, session) &&
                       !session.IsCancelled;
            }
        }

        /// <summary>
        /// Clears the active job only if it still matches. The true result marks the single owner
        /// of the final cleanup.
        /// </summary>
        private bool ClearActiveExportJob(string jobId, MetricsExporterStreamSession session)
        {
            lock (ExportSync)
            {
                if (ActiveExportJobId != jobId || !ReferenceEquals(ActiveExportSession, session))
                {
                    return false;
                }

                ActiveExportSession = null;
                ActiveExportJobId = "";
                return true;
            }
        }

        // Dispatcher.BeginInvoke/Dispatcher.Invoke can throw TaskCanceledException or
        // InvalidOperationException once the dispatcher is gone. Catch them here so
        // callbacks from background Task.Run lambdas (which outlive the view) don't crash the app.
        private void RunOnUi(Action action)
        {
            // After shutdown begins, the action is dropped silently, so late background callbacks
            // have no effect.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // On the UI thread the action runs inline, at once. From other threads it is queued
            // without waiting.
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                try { Dispatcher.BeginInvoke(action); }
                catch (System.Threading.Tasks.TaskCanceledException) { }
                catch (System.InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Blocking variant used when the caller needs the result right away. When shutdown has
        /// begun, the action never runs, and any value it would set keeps its default.
        /// </summary>
        private void RunOnUiSync(Action action)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                try { Dispatcher.Invoke(action); }
                catch (System.Threading.Tasks.TaskCanceledException) { }
                catch (System.InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Replaces each $name token (word characters and dots) with the matching value from
        /// variables. Missing keys and null values become empty strings. Replacing from the last
        /// token to the first keeps earlier Start offsets valid. Example: "select $a, $b" with a=10
        /// and b=x: $b at 11 becomes "select $a, x", then $a at 7 becomes "select 10, x".
        /// </summary>
        private static string ApplyVariables(string query, Dictionary<string, object> variables)
        {
            if (string.IsNullOrWhiteSpace(query)) return "";

            var tokenizer = new QueryParamsTokenizer(query, true);
            List<SQLVariable> sqlVariables = tokenizer.GetVariables("\\$[\\w.]+");
            // With no tokens found, the query is returned unchanged.
            if (sqlVariables.Count == 0) return query;

            for (int i = sqlVariables.Count - 1; i >= 0; i--)
            {
                SQLVariable variable = sqlVariables[i];
                variable.Value = variables.ContainsKey(variable.Name)
                    ? variables[variable.Name]?.ToString() ?? ""
                    : "";
                query = query.Remove(variable.Start, variable.Length).Insert(variable.Start, variable.Value);
            }

            return query;
        }

        /// <summary>
        /// Gzip path. The session is wrapped in a GzipExportJob, which reports progress and its
        /// finish through the two callbacks. The job becomes the active gzip job, and the query is
        /// queued. Any exception thrown while starting the query goes to job.Fail.
        /// </summary>
        private void ExecuteGzipExporterQuery(DatabaseService databaseSv, string query, MetricsExporterConfig config)
        {
            GzipExportJob job;
            try
            {
                string filePath = MetricsExporterService.BuildTargetPath(databaseSv, config);
                var session = new MetricsExporterStreamSession(databaseSv, config, filePath);
                job = new GzipExportJob(session, FinishGzipExportJob, UpdateGzipExportProgress);
            }
            catch (Exception e)
            {
                FailBeforeExportStarts(e.Message);
                return;
            }

            lock (ExportSync)
            {
                ActiveGzipExportJob = job;
            }

            RunOnUi(() =>
            {
                if (!IsActiveGzipExportJob(job)) return;
                if (Content is MetricsExporterController content)
                {
                    content.ShowExporting(job.Session.FilePath);
                }
            });

            databaseSv.Queue.Enqueue(() =>
            {
                // If the job was stopped or aborted before the queued work ran, the query is never
                // sent.
                if (!job.AcceptingRows) return;
                try
                {
                    databaseSv.ExecuteQuery(
                        new QueryParams(query, QueryType.Data, "", null, Drivers.SQL.Base.QuerySyntax.Command),
                        job.HandleResult);
                }
                catch (Exception e)
                {
                    job.Fail(e);
                }
            });
        }

        private bool IsActiveGzipExportJob(GzipExportJob job)
        {
            lock (ExportSync)
            {
                return ReferenceEquals(ActiveGzipExportJob, job);
            }
        }

        /// <summary>
        /// Row count is read on the calling thread. The UI update is dropped if this job is no
        /// longer the active gzip job.
        /// </summary>
        private void UpdateGzipExportProgress(GzipExportJob job)
        {
            long rows = job.Session.RowsCount;
            RunOnUi(() =>
            {
                if (!IsActiveGzipExportJob(job)) return;
                if (Content is MetricsExporterController content)
                {
                    content.UpdateExportProgress(rows);
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread. It clears the active gzip job only if it is still this job, and
        /// then shows an error, an incomplete export with a warning alert, or the exported file.
        /// For a stopped job that never started, the path is shown as empty.
        /// </summary>
        private void FinishGzipExportJob(GzipExportJob job, Exception error)
        {
            RunOnUi(() =>
            {
                lock (ExportSync)
                {
                    if (!ReferenceEquals(ActiveGzipExportJob, job))
                    {
                        return;
                    }

                    ActiveGzipExportJob = null;
                }

                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;

                if (!(Content is MetricsExporterController content)) return;

                if (error != null)
                {
                    content.ShowMessage(error.Message, "Error");
                    return;
                }

                if (job.WasStopped)
                {
                    content.ShowIncomplete(
                        job.Session.HasStarted ? job.Session.FilePath : "",
                        job.Session.RowsCount);
                    Alert.ShowInMain(Localizer.Localized("Export_is_incomplete"), Localizer.Localized("Warning"));
                    return;
                }

                content.ShowExported(job.Session.FilePath, job.Session.RowsCount);
            });
        }

        /// <summary>
        /// Requests a graceful stop and returns true whenever a gzip job exists. The job stays
        /// registered until FinishGzipExportJob clears it, and repeated calls have no effect once
        /// the job has left Running.
        /// </summary>
        private bool StopActiveGzipExport()
        {
            GzipExportJob job;
            lock (ExportSync)
            {
                job = ActiveGzipExportJob;
            }

            if (job == null) return false;

            ResponseUUID = Guid.NewGuid().ToString().ToUpper();
            job.Stop();
            return true;
        }

        /// <summary>
        /// Detaches the job before aborting it. Because Abort suppresses the finish callback, the
        /// refreshing flags are reset here instead.
        /// </summary>
        private bool AbortActiveGzipExport()
        {
            GzipExportJob job;
            lock (ExportSync)
            {
                job = ActiveGzipExportJob;
                ActiveGzipExportJob = null;
            }

            if (job == null) return false;

            ResponseUUID = Guid.NewGuid().ToString().ToUpper();
            job.Abort();
            Setting.IsRefreshing = false;
            Setting.TickTackCounter = 0;
            return true;
        }

        /// <summary>
        /// Runs one gzip SQL export through the states Running, Stopping, Finished and Aborted.
        /// Gate serialises result handling with the finish work, and Closed makes FinishCore run
        /// its cleanup once only. State changes happen atomically, so Stop and Abort can be called
        /// from any thread.
        /// </summary>
        private sealed class GzipExportJob
        {
            private const int Running = 0;
            private const int Stopping = 1;
            private const int Finished = 2;
            private const int Aborted = 3;

            private readonly Action<GzipExportJob, Exception> OnFinished;
            private readonly Action<GzipExportJob> OnProgress;
            private readonly object Gate = new object();
            private int State = Running;
            private bool Closed;
            private long LastRows;
            private DateTime LastProgress = DateTime.MinValue;

            public MetricsExporterStreamSession Session { get; }
            /// <summary>
            /// Rows are accepted only in the Running state. Stop and Abort both make later chunks
            /// and queued queries be ignored.
            /// </summary>
            public bool AcceptingRows => Volatile.Read(ref State) == Running;
            /// <summary>
            /// Set when the job finished out of Stopping, meaning the file was closed early with
            /// the rows gathered so far.
            /// </summary>
            public bool WasStopped { get; private set; }

            public GzipExportJob(MetricsExporterStreamSession session, Action<GzipExportJob, Exception> onFinished, Action<GzipExportJob> onProgress)
            {
                Session = session;
                OnFinished = onFinished;
                OnProgress = onProgress;
            }

            /// <summary>
            /// Called for each result chunk under Gate. Error results, a null final chunk, rows
            /// without columns, and a final chunk with no rows are all thrown as exceptions, so
            /// FinishCore handles every failure the same way. Progress uses the same row and time
            /// thresholds as the plain path.
            /// </summary>
            public void HandleResult(bool finished, QueryResultInterface result)
            {
                lock (Gate)
                {
                    if (Closed || !AcceptingRows) return;

                    try
                    {
                        if (result == null)
                        {
                            if (finished) throw new InvalidOperationException("Error");
                            return;
                        }

                        if (result.Status != QueryStatus.Success)
                        {
                            throw new InvalidOperationException(
                                string.IsNullOrWhiteSpace(result.Message) ? "Error" : result.Message);
                        }

                        var columns = result.Columns ?? new List<ColumnInterface>();
                        if (!Session.HasStarted && columns.Count > 0)
                        {
                            Session.Start(columns);
                        }

                        var rows = result.Rows ?? new List<RowInterface>();
                        if (rows.Count > 0)
                        {
                            if (!Session.HasStarted) throw new InvalidOperationException("No data to export");

                            Session.AppendRows(rows);
                            DateTime now = DateTime.UtcNow;
                            if (Session.RowsCount - LastRows >= ProgressUpdateRowsInterval ||
                                (now - LastProgress).TotalMilliseconds >= ProgressUpdateIntervalMs)
                            {
                                LastRows = Session.RowsCount;
                                LastProgress = now;
                                OnProgress(this);
                            }
                        }

                        if (!finished) return;
                        if (!Session.HasStarted || Session.RowsCount == 0)
                        {
                            throw new InvalidOperationException("No data to export");
                        }

                        FinishCore(null);
                    }
                    catch (Exception e)
                    {
                        FinishCore(e);
                    }
                }
            }

            /// <summary>
            /// Moves Running to Stopping only if the job is still running. Finishing runs on the
            /// thread pool under Gate, so it waits for any chunk being written. FinishCore then
            /// completes the gzip file when the session has started.
            /// </summary>
            public void Stop()
            {
                if (Interlocked.CompareExchange(ref State, Stopping, Running) != Running) return;
                Task.Run(() =>
                {
                    lock (Gate)
                    {
                        FinishCore(null);
                    }
                });
            }

            /// <summary>
            /// Marks the job aborted from any state. FinishCore then cancels the session instead of
            /// completing it, and returns without calling OnFinished.
            /// </summary>
            public void Abort()
            {
                Interlocked.Exchange(ref State, Aborted);
                Task.Run(() =>
                {
                    lock (Gate)
                    {
                        FinishCore(null);
                    }
                });
            }

            /// <summary>
            /// Reports a failure only while the job is still running and open. After Stop or Abort
            /// the error is ignored.
            /// </summary>
            public void Fail(Exception error)
            {
                lock (Gate)
                {
                    if (Closed || !AcceptingRows) return;
                    FinishCore(error);
                }
            }

            /// <summary>
            /// Must run under Gate. On a clean finish of a started, non-aborted session it
            /// completes the gzip file, and the abort check lets an Abort interrupt that step.
            /// Otherwise the session is cancelled. The session is always disposed. The prior state
            /// then decides whether OnFinished is skipped (aborted) or called, with WasStopped set
            /// for a stopped job.
            /// </summary>
            private void FinishCore(Exception error)
            {
                // Stop, Abort and HandleResult can each reach this method. Only the first call
                // does the work.
                if (Closed) return;

                try
                {
                    if (error == null && Volatile.Read(ref State) != Aborted && Session.HasStarted)
                    {
                        Session.CompleteGzip(() => Volatile.Read(ref State) == Aborted);
                    }
                    else
                    {
                        Session.Cancel();
                    }
                }
                catch (Exception e)
                {
                    error = e;
                    Session.Cancel();
                }
                finally
                {
                    Session.Dispose();
                    Closed = true;
                }

                // Finished is stored atomically. Reading the previous value here tells whether
                // Abort or Stop happened while the file was being finished.
                int state = Interlocked.Exchange(ref State, Finished);
                if (state == Aborted) return;
                WasStopped = state == Stopping;
                OnFinished(this, error);
            }
        }
    }

    /// <summary>
    /// Export settings built from the controller before each run. The defaults mean comma-delimited
    /// CSV with headers, empty strings for nulls, "\n" line breaks, "." decimals, and the SQL table
    /// name "metrics_export".
    /// </summary>
    internal sealed class MetricsExporterConfig
    {
        public MetricsExporterFormat Format { get; set; }
        public string FolderPath { get; set; } = "";
        public List<string> FileNamePatterns { get; set; } = new List<string>();
        public MetricsExporterDuplicateAction DuplicateAction { get; set; }
        public bool CsvNullToEmpty { get; set; } = true;
        public bool CsvIncludeHeaders { get; set; } = true;
        public bool CsvLineBreakToSpace { get; set; }
        public string CsvDelimiter { get; set; } = ",";
        public string CsvQuote { get; set; } = "";
        public string CsvLineBreak { get; set; } = "\n";
        public string CsvDecimal { get; set; } = ".";
        public string SqlTableName { get; set; } = "metrics_export";
        public bool SqlCompressGzip { get; set; }
    }

    internal static class MetricsExporterService
    {
        /// <summary>
        /// Any format other than JSON, SQL or EXCEL is reported as "CSV".
        /// </summary>
        public static string FormatName(MetricsExporterFormat format)
        {
            switch (format)
            {
                case MetricsExporterFormat.JSON: return "JSON";
                case MetricsExporterFormat.SQL: return "SQL";
                case MetricsExporterFormat.EXCEL: return "EXCEL";
                default: return "CSV";
            }
        }

        /// <summary>
        /// File extension for the config. SQL with gzip compression gives "gz", and any other
        /// unlisted format falls back to "csv".
        /// </summary>
        public static string Extension(MetricsExporterConfig config)
        {
            switch (config.Format)
            {
                case MetricsExporterFormat.JSON: return "json";
                case MetricsExporterFormat.SQL: return config.SqlCompressGzip ? "gz" : "sql";
                case MetricsExporterFormat.EXCEL: return "xlsx";
                default: return "csv";
            }
        }

        /// <summary>
        /// Builds the full output path. A blank folder falls back to the default folder, and the
        /// file name is resolved from the patterns with "metrics" set as the default name. With
        /// Replace, the sanitised name is combined directly, so an existing file at that path is
        /// targeted. Otherwise BuildUniquePath is used with no names reserved in advance.
        /// </summary>
        public static string BuildTargetPath(DatabaseService databaseSv, MetricsExporterConfig config)
        {
            string folderPath = string.IsNullOrWhiteSpace(config.FolderPath)
                ? DefaultDownloadsFolder()
                : config.FolderPath;
            var fileNameContext = ExportFileNameContext.ForResult(databaseSv, 1);
            fileNameContext.DefaultName = "metrics";
            string fileName = ExportFileNameService.Resolve(config.FileNamePatterns, fileNameContext);
            string extension = Extension(config);

            if (config.DuplicateAction == MetricsExporterDuplicateAction.Replace)
            {
                string sanitized = ExportFileNameService.SanitizeFileName(fileName);
                return Path.Combine(folderPath, sanitized + "." + extension);
            }

            return ExportFileNameService.BuildUniquePath(folderPath, fileName, extension, new HashSet<string>());
        }

        /// <summary>
        /// Returns the Downloads folder under the user profile when it exists, and the desktop
        /// folder otherwise.
        /// </summary>
        private static string DefaultDownloadsFolder()
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string downloads = Path.Combine(userProfile, "Downloads");
            if (Directory.Exists(downloads))
            {
                return downloads;
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }
    }
}
