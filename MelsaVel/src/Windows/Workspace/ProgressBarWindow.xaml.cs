/*
 * This window shows progress for an import or export and hands the work to a TransferOperation.
 * BeginTransferAsync hides the configuration window and builds the operation with three callbacks:
 * one for cancelling, one for switching databases and one for completion, which leads to
 * ForegroundCompleted. It then shows itself modally at idle priority unless the operation has
 * already moved to the background. Code on worker threads reports through Total, UpdateProgress
 * and UpdateStatus. It ends the run with CompleteWithErrors followed by CompleteTransfer, or with
 * FailTransfer. IsCancel and Total are shared across threads, and IsClosed makes closing happen
 * only once.
 */
using System;
using System.Windows;
using System.Windows.Input;

using System.Windows.Controls;
using System.Collections.Generic;

using System.Windows.Shapes;

using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace {
    public partial class ProgressBarWindow : Window {
        /// <summary>
        /// This is the database the window was built with, used for waiting on the connection, for
        /// the queue and for the taskbar; WorkingDatabase starts out equal to it and changes only
        /// through the operation's database callback.
        /// </summary>
        public readonly DatabaseService DatabaseSv;
        internal TransferOperation Operation { get; private set; }
        internal DatabaseService WorkingDatabase { get; private set; }
        
        private string TransferOutputPath = "";
        private string ImportSuccessTitle = "";
        public event EventHandler Cancel;

        private double total;
        /// <summary>
        /// Both the UI thread and worker threads read this value; the setter sends the
        /// indeterminate toggle to the dispatcher, so a total of zero or less shows an
        /// indeterminate bar.
        /// </summary>
        public double Total
        {
            get => Volatile.Read(ref total);
            set
            {
                Volatile.Write(ref total, value);
                Dispatcher.BeginInvoke((Action) (() =>
                {
                    if (!IsClosed)
                        ProgressBar.IsIndeterminate = value <= 0;
                }));
            }
        }

        /// <summary>
        /// The flag is volatile because it is set by UI handlers and callbacks and read inside the
        /// lambda queued on DatabaseSv.Queue.
        /// </summary>
        private volatile bool isCancel = false;
        public bool IsCancel
        {
            get { return isCancel; }
            set { isCancel = value; }
        }

        public ProgressBarWindow(DatabaseService databaseSv)
        {
            this.DatabaseSv = databaseSv;
            this.WorkingDatabase = databaseSv;
            InitializeComponent();
        }

        bool TransferFailed = false;
        bool StartingTransfer;
        Window TransferConfiguration;
        Window TransferOwner;
        /// <summary>
        /// Returns false without doing anything if an operation already exists, a start is already
        /// under way, or the window has closed; a cancel that arrives during the connection wait
        /// also returns false before any operation is created.
        /// </summary>
        internal async Task<bool> BeginTransferAsync(Window configuration, bool needsConnection, string outputPath = "", bool export = true, string detail = "", bool folderOutput = false)
        {
            if (Operation != null || StartingTransfer || IsClosed)
                return false;

            StartingTransfer = true;
            if (needsConnection)
                await TransferOperation.WaitForConnectionAsync(DatabaseSv);
            if (IsClosed || IsCancel)
                return false;

            IsCancel = false;
            TransferConfiguration = configuration;
            var owner = configuration.Owner;
            TransferOwner = owner;
            TransferOutputPath = outputPath;
            // Any configuration that is not an SQL or CSV import gets the JSON key; the key is
            // only used on the import success path.
            ImportSuccessTitle = configuration is ImportSQLWindow ? "Import_sql_successfully" :
                configuration is ImportCsvWindow ? "Import_csv_successfully" : "Import_json_successfully";
            // Types are checked in order, so for example an ExportFilterResultWindow gives "Export
            // table" and any type not listed gives "Export result".
            string kind = configuration is ImportSQLWindow ? "Import SQL" :
                configuration is ImportCsvWindow ? "Import CSV" : configuration is ImportJSONWindow ? "Import JSON" :
                configuration is ExportWindow ? "Export multiple tables" : configuration is ExportMultipleResultsWindow ? "Export multiple results" :
                configuration is ExportTableWindow || configuration is ExportFilterResultWindow ? "Export table" : "Export result";
            // An empty detail falls back to the table or filter item name, then to the output file
            // name; for example "exports/rows.csv" gives "rows.csv".
            detail = detail.Length == 0 ? (configuration as ExportTableWindow)?.Item.Name ??
                (configuration as ExportFilterResultWindow)?.Item.Name ?? System.IO.Path.GetFileName(outputPath) : detail;
            // A user cancel in the foreground leaves the configuration window open, and
            // ForegroundCompleted closes it later; a cancel not made by the user, or one made in
            // the background, closes it here.
            Operation = new TransferOperation(DatabaseSv, kind, detail, byUser =>
            {
                IsCancel = true;
                Cancel?.Invoke(this, EventArgs.Empty);
                if (!byUser || Operation?.IsBackground == true)
                    TransferConfiguration?.Close();
            }, outputPath, export, folderOutput, needsConnection, owner, database =>
            {
                // Keeps WorkingDatabase and each configuration window's own database field
                // pointing at the same database after the operation switches.
                WorkingDatabase = database;
                switch (configuration)
                {
                    case ExportWindow exportWindow: exportWindow.DatabaseSv = database; break;
                    case ExportTableWindow table: table.DatabaseSv = database; break;
                    case ExportFilterResultWindow filter: filter.DatabaseSv = database; break;
                    case ImportCsvWindow csv: csv.DatabaseSv = database; break;
                    case ImportJSONWindow json: json.DatabaseSv = database; break;
                    case ImportSQLWindow sql: sql.WorkingDatabase = database; break;
                }
            }, (state, message) => ForegroundCompleted(state, message, export));

            // The configuration is hidden and detached from its owner so this window can take that
            // owner instead.
            configuration.Hide();
            configuration.Owner = null;
            Operation.TrackProgress(this);
            BackgroundButton.Content = (string)Localizer.Localized(export ? "Export_in_background" : "Import_in_background");
            BackgroundButton.Visibility = Visibility.Visible;
            Owner = owner;
            ProgressBar.IsIndeterminate = Total <= 0;
            // Because ShowDialog is queued rather than called directly, this method carries on to
            // the enqueue step; the dialog is skipped if the window closed, a cancel came in, or
            // the operation went to the background in the meantime.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
            {
                if (!IsClosed && !IsCancel && Operation?.IsBackground == false)
                    ShowDialog();
            }));
            if (needsConnection)
            {
                // PrepareTransfer runs on the database queue only if no cancel has arrived; a
                // cancel that comes in while waiting is undone with EndForegroundTransfer, and the
                // return value tells the caller whether to go on.
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    if (!IsCancel)
                        DatabaseSv.PrepareTransfer();
                });
                if (IsCancel)
                    DatabaseSv.EndForegroundTransfer();
            }
            return !IsCancel;
        }

        /// <summary>
        /// Taskbar progress is reset because UpdateTaskbar stops reporting once the operation is in
        /// the background.
        /// </summary>
        private void BackgroundAction(object sender, RoutedEventArgs e)
        {
            if (Operation == null || IsCancel)
                return;
            NotificationFlight.Play(this, TransferOwner);
            Hide();
            Owner = null;
            DatabaseSv.UpdateTaskbar(0);
            Operation.MoveToBackground();
        }

        /// <summary>
        /// For Stopped, the window shows "cancelling" with an elapsed timer, disables both buttons
        /// and closes after two seconds. Every other state closes at once, then shows an error
        /// alert, offers to open the export folder, shows the import error summary or shows the
        /// import success alert, in that order of checks.
        /// </summary>
        private void ForegroundCompleted(AppNotificationState state, string message, bool export)
        {
            if (state == AppNotificationState.Stopped)
            {
                UpdateStatus(Localizer.Localized("Cancelling_dots"), true);
                BackgroundButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                Task.Delay(2000).ContinueWith(_ => Dispatcher.BeginInvoke((Action) (() =>
                {
                    CloseProgress();
                    TransferConfiguration?.Close();
                    if (export)
                    {
                        Alert.ShowInMain(Localizer.Localized("Export_is_incomplete"), Localizer.Localized("Aborted"), new AlertOption(
                            TransferOwner, alertWidth: 500));
                    }
                })));
                return;
            }
            CloseProgress();
            TransferConfiguration?.Close();
            Dispatcher.BeginInvoke((Action) (() =>
            {
                if (state == AppNotificationState.Failed)
                {
                    Alert.ShowInMain(message, Localizer.Localized("Error"), new AlertOption(TransferOwner, alertWidth: 500));
                    return;
                }
                if (export)
                {
                    AppUtils.RequestOpenContainingFolder(() => TransferOutputPath, TransferOwner);
                }
                else if (CompletionErrors != null)
                {
                    ShowCompletionErrors();
                }
                else
                {
                    Alert.ShowInMain(Localizer.Localized("Press_control_r_to_reload"), Localizer.Localized(ImportSuccessTitle),
                        new AlertOption(TransferOwner, alertWidth: 500));
                }
            }));
        }

        /// <summary>
        /// A non-empty path replaces the stored output path. IsBackground is read before Finish,
        /// and the stored errors are shown here only for background runs, because foreground runs
        /// show them in ForegroundCompleted.
        /// </summary>
        internal void CompleteTransfer(string path = "")
        {
            if (path.Length > 0)
                TransferOutputPath = path;
            if (IsCancel && !TransferFailed)
                Operation?.Stop(true);
            bool background = Operation?.IsBackground == true && !IsCancel;
            Operation?.Finish(TransferFailed ? "The operation failed." : null, path.Length > 0 ? path : null, CompletionStatus);
            if (background && CompletionErrors != null)
                Dispatcher.BeginInvoke((Action) ShowCompletionErrors);
        }

        private string CompletionStatus, CompletionErrors;
        /// <summary>
        /// These values take effect only if this is called before CompleteTransfer, which passes
        /// the status to Finish and decides whether to show the summary.
        /// </summary>
        internal void CompleteWithErrors(string status, string summary)
        {
            CompletionStatus = status;
            CompletionErrors = summary;
        }

        /// <summary>
        /// The field is cleared before the alert so the summary appears at most once, even if both
        /// completion paths reach this method.
        /// </summary>
        private void ShowCompletionErrors()
        {
            string summary = CompletionErrors;
            CompletionErrors = null;
            if (summary == null)
                return;
            Alert.ShowInMain(summary, Localizer.Localized("Import_completed_with_errors"), new AlertOption(TransferOwner, alertWidth: 500));
        }

        /// <summary>
        /// Setting TransferFailed together with IsCancel makes a later CompleteTransfer skip Stop
        /// and report the failure text.
        /// </summary>
        internal void FailTransfer(string message)
        {
            TransferFailed = true;
            IsCancel = true;
            Operation?.Finish(message);
            TransferConfiguration?.Close();
        }

        /// <summary>
        /// With no operation running, the alert is shown directly; otherwise the transfer is failed
        /// synchronously on the UI thread.
        /// </summary>
        internal void ReportError(string message, string title = null, AlertOption? options = null)
        {
            if (Operation == null)
                Alert.ShowInMain(message, title ?? Localizer.Localized("Error"), options);
            else System.Windows.Application.Current.Dispatcher.Invoke(() => FailTransfer(message));
        }

        /// <summary>
        /// This can be called from any thread; the update runs at Background priority and stores
        /// the count so that RenderProgress can reuse it.
        /// </summary>
        public void UpdateProgress(double count)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                LastProgressValue = count;
                ProgressTitle.Content = string.Format(Localizer.Localized("Progress_count_rows"), count.ToString("N0"), Total.ToString("N0"));
                ProgressBar.IsIndeterminate = Total <= 0;

                ProgressBar.Value = count;
                UpdateTaskbar(count);
            }));
        }

        double LastProgressValue;
        bool CurrentStatusShowsElapsed;
        string CurrentStatus = "";
        DateTime CurrentStatusStartedAt = DateTime.UtcNow;
        CancellationTokenSource StatusHeartbeatTokenSource;
        /// <summary>Changes the progress label, optionally showing elapsed wait time.</summary>
        public void UpdateStatus(string status, bool showElapsed = false)
        {
            // The previous heartbeat is cancelled so only one timer loop runs for each status.
            StatusHeartbeatTokenSource?.Cancel();
            StatusHeartbeatTokenSource = null;
            CurrentStatus = status;
            CurrentStatusStartedAt = DateTime.UtcNow;
            CurrentStatusShowsElapsed = showElapsed;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(RenderProgress));
            if (!showElapsed)
                return;
            var tokenSource = new CancellationTokenSource();
            StatusHeartbeatTokenSource = tokenSource;
            var startedAt = CurrentStatusStartedAt;
            // The loop ticks once a second but only redraws after two seconds have passed,
            // matching the threshold in RenderProgress; it holds its own token source, so a newer
            // status stops it.
            Task.Run(async () =>
            {
                while (!tokenSource.IsCancellationRequested)
                {
                    try { await Task.Delay(1000, tokenSource.Token); }
                    catch { break; }
                    if (tokenSource.IsCancellationRequested)
                        break;
                    if ((DateTime.UtcNow - startedAt).TotalSeconds < 2)
                        continue;
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background, new Action(RenderProgress));
                }
            });
        }

        /// <summary>
        /// For example, status "Cancelling..." with elapsed time shown after 75 seconds renders as
        /// "Cancelling... 01:15 - " followed by the localized row count; a blank status shows only
        /// the row count.
        /// </summary>
        private void RenderProgress()
        {
            string rows = string.Format(Localizer.Localized("Progress_count_rows"), LastProgressValue.ToString("N0"), Total.ToString("N0"));
            if (string.IsNullOrWhiteSpace(CurrentStatus))
            {
                ProgressTitle.Content = rows;
            }
            else if (CurrentStatusShowsElapsed && (DateTime.UtcNow - CurrentStatusStartedAt).TotalSeconds >= 2)
            {
                ProgressTitle.Content = $"{CurrentStatus} {DateTime.UtcNow - CurrentStatusStartedAt:mm\\:ss} - {rows}";
            }
            else
            {
                ProgressTitle.Content = $"{CurrentStatus} - {rows}";
            }
        }
        /// <summary>
        /// Nothing is reported in the background, or when Total is zero or less, or when count
        /// exceeds Total; for example, 250 of 1000 sends 0.25.
        /// </summary>
        public void UpdateTaskbar(double count)
        {
            if (Operation?.IsBackground == true)
                return;
            if (Total > 0 && count <= Total)
                DatabaseSv?.UpdateTaskbar(count / Total);
        }

        /// <summary>
        /// Stops the heartbeat and clears taskbar progress however the window closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StatusHeartbeatTokenSource?.Cancel();
            DatabaseSv?.UpdateTaskbar(0);
            base.OnClosed(e);
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void CancelAction(object sender, RoutedEventArgs e)
        {
            // With an operation, stopping it drives the rest through the operation's cancel and
            // completion callbacks.
            if (Operation != null)
            {
                Operation.Stop(true);
                return;
            }
            // Without an operation, the flag is set and subscribers are told at once, and the
            // window closes two seconds later through this class's Close.
            IsCancel = true;
            UpdateStatus("Cancelling...", true);
            Cancel?.Invoke(sender, e);
            Task.Delay(2000).ContinueWith(_ => this.Dispatcher.Invoke((Action) (() =>
            {
                this.Close();
            })));
        }
        /// <summary>
        /// This hides Window.Close instead of overriding it, so it runs only when called through a
        /// ProgressBarWindow reference; it closes the window and then finishes any operation with
        /// the stored path.
        /// </summary>
        public void Close()
        {
            CloseProgress();
            CompleteTransfer();
        }
        private bool IsClosed = false;

        private void CloseProgress()
        {
            // The IsClosed guard lets every path call this safely more than once; base.Close
            // reaches the real Window.Close.
            if (IsClosed)
                return;
            StatusHeartbeatTokenSource?.Cancel();
            IsClosed = true;
            base.Close();
        }
    }
}
