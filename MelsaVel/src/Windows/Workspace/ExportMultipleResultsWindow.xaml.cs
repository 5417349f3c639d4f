/*
 * Exports several query results to files in CSV, JSON, SQL or Excel form, while a separate
 * progress window reports row counts and handles cancellation. Export reads the options on the UI
 * thread and picks a target file or folder. It then starts a background task that walks each
 * result, buffers rows and hands batches on: CSV, JSON and SQL batches go to WriteQueue, where
 * WriteData writes text through FileWrite, and Excel batches go to ExcelQueue, where
 * QueueExcelRows feeds the shared ExcelWriter. CSV and JSON produce one file per result, SQL
 * appends every result to one file, and Excel builds one workbook per result. Batch size adapts to
 * the measured row size, and ProgressBar.IsCancel is the shared stop flag that the loop and the
 * queued writes check.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Shapes;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace.Control;
using Path = System.IO.Path;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Interaction logic for ExportMultipleResultsWindow.xaml
    /// </summary>
    public partial class ExportMultipleResultsWindow : Window
    {
        /// <summary>
        /// Replaced after BeginTransferAsync by the progress window's working database, which JSON
        /// lines and SQL statements are then generated against.
        /// </summary>
        public DatabaseService DatabaseSv = null;
        /// <summary>
        /// One entry per exported result, rebuilt in the constructor with rows passed through
        /// ResultExportSnapshot.Capture and a new list of columns.
        /// </summary>
        public readonly List<ResultData> Results;
        public readonly ProgressBarWindow ProgressBar;
        private bool IsConvertNullToEmpty;
        private bool IsConvertLinebreakToSpace;
        private int SelectedTab; // 0 CSV, 1 JSON, 2 SQL, 3 Excel

        /// <summary>
        /// Running total of rows handed to the writers across all results; it feeds the progress
        /// bar and is not reset between results, so progress counts up to the sum of all row
        /// counts.
        /// </summary>
        private int Count;
        /// <summary>
        /// Holds the CSV, JSON and SQL write actions plus the close and cleanup actions; the export
        /// loop watches its Count to throttle itself and to wait for the previous result to finish.
        /// </summary>
        private readonly Threading.SerialQueue WriteQueue = new Threading.SerialQueue();
        /// <summary>
        /// Rows collected by the export loop since the last flush; each flush copies them into a
        /// new list and clears this one, so each queued action works on its own batch.
        /// </summary>
        private readonly List<RowInterface> BufferRows = new List<RowInterface>();
        /// <summary>
        /// Writer currently open for CSV, JSON or SQL output. For SQL it is opened once for the
        /// first result and kept for all later results; for CSV and JSON it is replaced per result.
        /// </summary>
        private StreamWriter FileWrite;
        /// <summary>
        /// Workbook writer for the result currently being exported to Excel; the export loop
        /// creates it, and ExcelQueue actions, FinishExcelExport or OnClosed complete, abort or
        /// dispose it.
        /// </summary>
        private ExcelExportWriter ExcelWriter;
        private ExportWriteQueue ExcelQueue;
        /// <summary>
        /// Rows written to Excel across all results of the current export; reset only when an Excel
        /// export starts.
        /// </summary>
        private int ExcelWrittenRows;
        private int LastProgressValue;
        /// <summary>
        /// Target size of one buffered batch; WriteData divides it by the estimated bytes per row
        /// to get the next flush threshold, then clamps that between MinFlushThreshold and
        /// MaxFlushThreshold.
        /// </summary>
        private const int TargetBufferBytes = 20_000_000;
        private const int MinFlushThreshold = 1000;
        private const int MaxFlushThreshold = 100000;
        private const int InitialFlushThreshold = 10000;
        /// <summary>
        /// UpdateProgressThrottled refreshes the bar after this many rows or after
        /// ProgressUpdateIntervalMs milliseconds, whichever comes first.
        /// </summary>
        private const int ProgressUpdateInterval = 5000;
        private const int ProgressUpdateIntervalMs = 250;
        /// <summary>
        /// Defaults only; Export overwrites these four from the CSV controls before the background
        /// task starts.
        /// </summary>
        private string SwapChar = "\"";
        private string NewLineChar = "\n";
        private string DelimiterChar = ",";
        private string DecimalChar = ".";

        private string FilePath = "";
        private string LastResultPath = "";
        /// <summary>
        /// True until the first row of the current result is written, so CSV and JSON put no
        /// separator before that row and SQL adds no leading line break; it is reset after each
        /// result.
        /// </summary>
        private bool FirstRow = true;
        private int CurrentFlushThreshold = InitialFlushThreshold;
        /// <summary>
        /// Smoothed bytes-per-row estimate used to size batches; it starts again at 500 for each
        /// result.
        /// </summary>
        private long EstimatedBytesPerRow = 500;
        private DateTime LastFlushTime = DateTime.MinValue;
        private DateTime LastProgressUpdateTime = DateTime.MinValue;
        /// <summary>
        /// A non-empty buffer is flushed once this many seconds have passed since the last flush,
        /// even if it is still below the threshold.
        /// </summary>
        private const double MaxWaitSeconds = 2;

        /// <summary>
        /// Builds the window from copies of each ResultData (same Index and Item, captured rows,
        /// new column list) and prepares the hidden progress window, whose bar starts at 0.
        /// LoadSetting runs after InitializeComponent because it writes into the XAML controls.
        /// </summary>
        public ExportMultipleResultsWindow(DatabaseService databaseSv, List<ResultData> results)
        {
            DatabaseSv = databaseSv;
            Results = results.Select(result =>
                new ResultData(
                    result.Index,
                    result.Item,
                    ResultExportSnapshot.Capture(result.Rows, result.Columns),
                    result.Columns.ToList())).ToList();

            ProgressBar = new ProgressBarWindow(databaseSv);
            ProgressBar.InitializeComponent();

            ProgressBar.ProgressBar.Minimum = 0;
            InitializeComponent();
            // The title shows the number of results. The file name control is configured for
            // result 1, and the Excel branch later asks it for a name per result index.
            Title = string.Format(Localizer.Localized("Export_number_results"), results.Count);
            FileNameControl.ConfigureForExport(ExportFileNameContext.ForResult(databaseSv, 1));

            LoadSetting();
            LoadTheme();
        }

        /// <summary>
        /// Pushes a progress value only when it has moved on by ProgressUpdateInterval rows or
        /// enough time has passed. For example, with LastProgressValue at 10000, a call with 12000
        /// is skipped unless 250 ms have elapsed, while a call with 15000 always updates.
        /// </summary>
        private void UpdateProgressThrottled(int value)
        {
            DateTime now = DateTime.UtcNow;
            if (value - LastProgressValue >= ProgressUpdateInterval ||
                (now - LastProgressUpdateTime).TotalMilliseconds >= ProgressUpdateIntervalMs)
            {
                LastProgressValue = value;
                LastProgressUpdateTime = now;
                ProgressBar.UpdateProgress(value);
            }
        }

        /// <summary>
        /// Called at the start of each result, so batch sizing restarts from 10000 rows and 500
        /// bytes per row. LastFlushTime is set to now so the time-based flush does not fire on the
        /// result's first row just because the previous result took longer than MaxWaitSeconds.
        /// LastProgressUpdateTime is set to its minimum so the next throttled update goes through.
        /// </summary>
        private void ResetAdaptiveStateForResult()
        {
            CurrentFlushThreshold = InitialFlushThreshold;
            EstimatedBytesPerRow = 500;
            LastFlushTime = DateTime.UtcNow;
            LastProgressValue = Count;
            LastProgressUpdateTime = DateTime.MinValue;
        }

        private void LoadTheme()
        {
            ExportTabView.SetResourceReference(ExportMultipleResultsWindow.BackgroundProperty, "AppWindowSurfaceBrush");
            ExportTabView.SetResourceReference(ExportMultipleResultsWindow.BorderBrushProperty, "ControlBorderColorBrush");
        }

        /// <summary>
        /// Cancels pending Excel work first, then captures ExcelQueue in a local because
        /// FinishExcelExport may set the field to null before the queued cleanup runs. The cleanup
        /// is queued on WriteQueue so it sits behind CSV, JSON or SQL writes already queued instead
        /// of closing FileWrite under them. The Excel writer is aborted only if the export was
        /// cancelled.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ExcelQueue?.Cancel();
            ExportWriteQueue excelQueue = ExcelQueue;
            WriteQueue.Enqueue(() =>
            {
                excelQueue?.Dispose();
                if (ProgressBar.IsCancel) ExcelWriter?.Abort();
                ExcelWriter?.Dispose();
                ExcelWriter = null;
                FileWrite?.Close();
                FileWrite = null;
            });
            ProgressBar.Close();
            base.OnClosed(e);
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Copies the stored export options into the controls. Stored flags with a Not prefix
        /// become positive checkboxes, an empty delimiter or decimal setting defaults to comma or
        /// dot, and the quote value is normalised. Those defaults are saved back so the stored
        /// settings match what the controls show.
        /// </summary>
        private void LoadSetting()
        {
            var setting = AppDelegate.AppSetting;
            CompressGzipCheckbox.IsChecked = setting.ExportTableSQLCompressGzip;
            ConvertNullToEmpty.IsChecked = !setting.ExportTableCSVNotConvertNullToEmpty;
            ConvertLinebreakToSpace.IsChecked = setting.ExportTableCSVReplaceLineBreakWithSpace;
            IncludeHeaderButton.IsChecked = !setting.ExportTableCSVNotIncludeFieldName;

            if (string.IsNullOrEmpty(setting.ExportTableCSVTerminate)) setting.ExportTableCSVTerminate = ",";
            CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, setting.ExportTableCSVTerminate);
            string swap = CsvExportOptionHelper.NormalizeQuoteValue(setting.ExportTableCSVSwap);
            setting.ExportTableCSVSwap = swap;
            CsvExportOptionHelper.SelectQuoteValue(SwapList, swap);
            LineBreakList.SelectedIndex = setting.ExportTableCSVLineBreak;
            if (string.IsNullOrEmpty(setting.ExportTableCSVDecimal)) setting.ExportTableCSVDecimal = ".";
            DecimalList.Text = setting.ExportTableCSVDecimal;
            
            setting.Save();
        }

        /// <summary>
        /// Inverse of LoadSetting, run after the export has started: the positive checkboxes are
        /// negated back into the Not flags, and the current delimiter, quote, line break index and
        /// decimal text are stored.
        /// </summary>
        private void SaveSetting()
        {
            AppDelegate.AppSetting.ExportTableSQLCompressGzip = CompressGzipCheckbox.IsChecked.GetValueOrDefault();
            AppDelegate.AppSetting.ExportTableCSVNotConvertNullToEmpty = !ConvertNullToEmpty.IsChecked.GetValueOrDefault();
            AppDelegate.AppSetting.ExportTableCSVReplaceLineBreakWithSpace = ConvertLinebreakToSpace.IsChecked.GetValueOrDefault();
            AppDelegate.AppSetting.ExportTableCSVNotIncludeFieldName = !IncludeHeaderButton.IsChecked.GetValueOrDefault();
            AppDelegate.AppSetting.ExportTableCSVSwap = GetSwapChar();
            AppDelegate.AppSetting.ExportTableCSVLineBreak = LineBreakList.SelectedIndex;
            AppDelegate.AppSetting.ExportTableCSVTerminate = GetDelimiterChar();
            AppDelegate.AppSetting.ExportTableCSVDecimal = DecimalList.Text;

            AppDelegate.AppSetting.Save();
        }

        private async void Export(object sender, RoutedEventArgs e)
        {
            // With nothing to export, no dialog is shown.
            if (Results == null || Results.Count == 0) return;

            // Gzip SQL export is handled entirely by SqlGzipExport, with the same results and file
            // name and with SaveSetting passed as a callback; none of the code below runs in that
            // case.
            if (ExportTabView.SelectedIndex == 2 && CompressGzipCheckbox.IsChecked == true)
            {
                SqlGzipExport.Run(
                    this,
                    DatabaseSv,
                    FileNameControl.GetSafeFileName(ExportFileNameContext.ForResult(DatabaseSv, 1)),
                    export => export.ExportResults(Results),
                    SaveSetting);
                return;
            }

            string Extension = "";

            string fileName = FileNameControl.GetSafeFileName(ExportFileNameContext.ForResult(DatabaseSv, 1));
            string filter = "";

            SelectedTab = ExportTabView.SelectedIndex;
            switch (SelectedTab)
            {
                case 0:
                    Extension = "csv";
                    filter = "CSV File (*.csv)|*.csv|All Files (*.*)|*.*";
                    break;

                case 1:
                    Extension = "json";
                    filter = "JSON File (*.json)|*.json|All Files (*.*)|*.*";
                    break;

                case 2:
                    Extension = "sql";
                    filter = "SQL File (*.sql)|*.sql|All Files (*.*)|*.*";
                    break;

                case 3:
                    Extension = "xlsx";
                    filter = "Excel File (*.xlsx)|*.xlsx|All Files (*.*)|*.*";
                    break;
            }

            // SQL writes every result into one file chosen with a save dialog; the other formats
            // pick a folder.
            if (SelectedTab == 2)
            {
                // SaveFileDialog
                SaveFileDialog saveFileDialog = new SaveFileDialog()
                {
                    Filter = filter,
                    DefaultExt = Extension,
                    FileName = fileName,
                };

                if (saveFileDialog.ShowDialog() != true) return;
                FilePath = saveFileDialog.FileName;
            }
            else
            {
                // FolderBrowserDialog
                System.Windows.Forms.FolderBrowserDialog openFolder = new System.Windows.Forms.FolderBrowserDialog();
                var result = openFolder.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK
                    && result != System.Windows.Forms.DialogResult.Yes)
                {
                    // The dialog was dismissed, so the progress window's cancel flag is set and
                    // nothing is deleted or written.
                    ProgressBar.IsCancel = true;
                    return;
                }

                // Excel files go straight into the chosen folder with per-result names. CSV and
                // JSON go into a subfolder named after the export file name: folder out with name
                // report gives out\report\result_1.csv.
                FilePath = SelectedTab == 3 ? openFolder.SelectedPath : openFolder.SelectedPath + "\\" + fileName;
                // The progress window shows the chosen folder, not the subfolder.
                ProgressBar.FileName.Content = openFolder.SelectedPath;
                if (SelectedTab != 3)
                {
                    try
                    {
                        // If creating the subfolder fails, the error is logged and shown, and the
                        // export stops before any file is touched.
                        if (!Directory.Exists(FilePath)) Directory.CreateDirectory(FilePath);
                    }
                    catch (Exception ex)
                    {
                        AppDelegate.Logger($"Create directory error: {ex.Message}");
                        ProgressBar.ReportError(ex.Message, Localizer.Localized("Error"));
                        return;
                    }
                }
            }

            // Delete old files
            if (SelectedTab != 3 &&
                !(SelectedTab == 2 ? new[] { FilePath }
                    : Results.Select(result => FilePath + $"\\result_{result.Index}.{Extension}")
                        .ToArray()).All(SystemService.DelFile)) return;

            // Before this point, existing target files are removed: the single SQL file, or the
            // result_N files for CSV and JSON. All stops at the first path for which
            // SystemService.DelFile returns false, and the export returns. BeginTransferAsync can
            // also decline, in which case nothing is started. Afterwards DatabaseSv is switched to
            // the progress window's working database.
            if (!await ProgressBar.BeginTransferAsync(this, SelectedTab == 2, FilePath)) return;
            DatabaseSv = ProgressBar.WorkingDatabase;

            // Every option is read here on the UI thread, because WPF controls cannot be read from
            // the background task started below.
            bool firstLineIsHeader = IncludeHeaderButton.IsChecked.GetValueOrDefault();

            SwapChar = GetSwapChar();
            NewLineChar = GettLineBreakChar();
            DelimiterChar = GetDelimiterChar();
            DecimalChar = DecimalList.Text;

            IsConvertNullToEmpty = ConvertNullToEmpty.IsChecked.GetValueOrDefault();
            IsConvertLinebreakToSpace = ConvertLinebreakToSpace.IsChecked.GetValueOrDefault();

            // The progress maximum is the total row count of all results, matching the cumulative
            // Count: two results of 300 and 700 rows give a maximum of 1000.
            int MaxCount = Results.Select(o => o.Rows.Count).ToList().Sum();
            ProgressBar.ProgressBar.Maximum = MaxCount;
            ProgressBar.Total = MaxCount;

            Dictionary<int, string> excelOutputPaths = new Dictionary<int, string>();
            // Excel output paths are worked out up front, one per result index. reservedExcelPaths
            // is passed to BuildUniquePath so two results with the same base name do not map to
            // the same file. A new queue replaces any earlier one, and the written-row counter
            // restarts at zero.
            if (SelectedTab == 3)
            {
                ExcelQueue?.Dispose();
                ExcelQueue = new ExportWriteQueue(6);
                ExcelWrittenRows = 0;
                HashSet<string> reservedExcelPaths = new HashSet<string>();
                foreach (var result in Results)
                {
                    excelOutputPaths[result.Index] = ExportFileNameService.BuildUniquePath(
                        FilePath,
                        FileNameControl.GetFileName(ExportFileNameContext.ForResult(DatabaseSv, result.Index)),
                        Extension,
                        reservedExcelPaths);
                }
            }

            // The export loop runs on a thread-pool thread, and Export does not await it, so the
            // window hides and settings are saved while rows are still being written. Error
            // reports and window closing from here go through the dispatcher.
            Task.Run(() =>
            {
                if (SelectedTab == 3)
                {
                    ProgressBar.UpdateStatus("Reading rows...");
                }

                bool finishedExcelExport = false;
                foreach (ResultData result in Results)
                {
                    if (SelectedTab == 3)
                    {
                        // One ExcelWriter field serves all results, so the next workbook waits
                        // until the previous result's rows and completion action have left the
                        // queue. A queue error during the wait sets the cancel flag, which ends
                        // the loop.
                        WaitForExcelQueueDrained();
                        if (ProgressBar.IsCancel) break;
                    }
                    else while (!ProgressBar.IsCancel && WriteQueue.Count > 0) Thread.Sleep(25);

                    // For the text formats the loop polls every 25 ms until WriteQueue is empty,
                    // so the previous result's writer is closed and FirstRow reset before
                    // FileWrite is replaced.
                    string resultPath = string.Empty;
                    switch (SelectedTab)
                    {
                        case 0:
                            resultPath = FilePath + $"\\result_{result.Index}.{Extension}";
                            LastResultPath = resultPath;
                            SystemService.DelFile(resultPath);
                            // The CSV header is made of column names quoted with the chosen quote,
                            // joined by the delimiter and ended with the line break. It is written
                            // before the append writer opens on the same file, so it stays first.
                            if (firstLineIsHeader)
                            {
                                var columnNames = result.Columns.Select(column => Drivers.SQL.Base.DatabaseUtils.AddQuote(column.Name, SwapChar));
                                SystemService.WriteFile(String.Join(DelimiterChar, columnNames) + NewLineChar, resultPath);
                            }

                            break;

                        case 1:
                            resultPath = FilePath + $"\\result_{result.Index}.{Extension}";
                            LastResultPath = resultPath;
                            SystemService.DelFile(resultPath);
                            // Each JSON file opens an array here; WriteData separates rows with
                            // commas, and the closing bracket is queued after the last batch.
                            SystemService.WriteFile("[" + Environment.NewLine, resultPath);
                            break;

                        case 2:
                            resultPath = FilePath;
                            LastResultPath = resultPath;
                            // Every result shares one SQL file, so it is cleared only for the
                            // result with Index 1, and later results append to it.
                            if (result.Index == 1) SystemService.DelFile(resultPath);
                            break;

                        case 3:
                            resultPath = excelOutputPaths[result.Index];
                            LastResultPath = resultPath;
                            // If the Excel writer rejects the columns, the whole export ends: the
                            // message is shown, the cancel flag is set, and FinishExcelExport
                            // releases the queue and closes the windows.
                            if (!ExcelExportWriter.ValidateColumns(result.Columns, out string validationMessage))
                            {
                                Application.Current.Dispatcher.Invoke(() => ProgressBar.ReportError(validationMessage, "Error"));
                                ProgressBar.IsCancel = true;
                                FinishExcelExport();
                                return;
                            }
                            break;
                    }

                    // resultPath is empty only for a tab outside 0 to 3, and that result is
                    // skipped.
                    if (string.IsNullOrEmpty(resultPath)) continue;

                    // Reset adaptive sizing at the start of each result
                    ResetAdaptiveStateForResult();

                    // csv/json/sql remain queued writers; Excel uses a
                    // streaming writer below.
                    StreamWriter resultWriter = null;

                    // Any previous writer is aborted if the export was cancelled, then disposed,
                    // before a new non-appending workbook is started at the reserved path.
                    if (SelectedTab == 3)
                    {
                        try
                        {
                            if (ProgressBar.IsCancel) ExcelWriter?.Abort();
                            ExcelWriter?.Dispose();
                            ExcelWriter = new ExcelExportWriter(resultPath, result.Columns, append: false);
                            ExcelWriter.Start();
                        }
                        catch (Exception ex)
                        {
                            AppDelegate.Logger($"Export excel file error: {ex.Message}");
                            Application.Current.Dispatcher.Invoke(() => ProgressBar.ReportError(ex.Message, Localizer.Localized("Error")));
                            ProgressBar.IsCancel = true;
                            FinishExcelExport();
                            return;
                        }
                    }
                    else if (SelectedTab == 0 || SelectedTab == 1 || result.Index == 1)
                    {
                        try
                        {
                            // The text writer opens in append mode with a 64 KB buffer and the
                            // cancel flag as a callback. For SQL only the first result opens a
                            // writer, and that FileWrite stays open for all later results.
                            resultWriter = new TransferTextWriter(
                                resultPath,
                                true,
                                System.Text.Encoding.UTF8,
                                64 * 1024,
                                () => ProgressBar.IsCancel);
                            FileWrite = resultWriter;
                        }
                        catch (Exception ex)
                        {
                            AppDelegate.Logger($"Export write file error: {ex.Message}");
                            ProgressBar.IsCancel = true;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ProgressBar.ReportError(ex.Message, Localizer.Localized("Error"));
                                ProgressBar.Close();
                                Close();
                            });
                            return;
                        }
                    }

                    // Each row goes into BufferRows, and for the text formats a batch is queued
                    // only while WriteQueue holds fewer than 8 actions. When the queue is full,
                    // rows keep piling up; once the buffer exceeds twice the threshold, the loop
                    // sleeps until the queue is down to 6. With a threshold of 10000 that happens
                    // at row 20001, and the next row then queues the whole buffer as one batch.
                    foreach (var row in result.Rows)
                    {
                        if (ProgressBar.IsCancel) break;
                        BufferRows.Add(row);

                        // Flush the buffer when it hits whatever chunk size the
                        // adaptive estimate currently allows, or when more than
                        // MaxWaitSeconds has passed since the last flush.
                        double elapsed = (DateTime.UtcNow - LastFlushTime).TotalSeconds;
                        // WriteData rewrites CurrentFlushThreshold as batches are written, so
                        // batch size follows the measured row size of the current result.
                        bool shouldFlush = BufferRows.Count >= CurrentFlushThreshold || (BufferRows.Count > 0 && elapsed > MaxWaitSeconds);

                        if (SelectedTab == 3)
                        {
                            if (shouldFlush)
                            {
                                // Excel batches go through QueueExcelRows, which blocks while the
                                // Excel queue is full, so the workbook writer throttles the loop.
                                var rowsToWrite = new List<RowInterface>();
                                rowsToWrite.AddRange(BufferRows);
                                BufferRows.Clear();
                                QueueExcelRows(rowsToWrite);
                            }
                            else if (BufferRows.Count > CurrentFlushThreshold * 2)
                            {
                                WaitForExcelQueueCapacity();
                            }
                        }
                        else if (shouldFlush && WriteQueue.Count < 8)
                        {
                            var rowsToWrite = new List<RowInterface>();
                            rowsToWrite.AddRange(BufferRows);
                            BufferRows.Clear();

                            // The lambda captures this batch's own list plus the result's columns
                            // and item, and the batch is written later in queue order.
                            WriteQueue.Enqueue(() => WriteData(rowsToWrite, result.Columns, result.Item));
                        }
                        else if (BufferRows.Count > CurrentFlushThreshold * 2)
                        {
                            // We are accumulating too much memory, let the worker
                            // catch up before we add more rows.
                            while (!ProgressBar.IsCancel && WriteQueue.Count > 6) Thread.Sleep(25);
                        }
                    }

                    // Final flush of any remaining buffered rows
                    if (!ProgressBar.IsCancel && BufferRows.Count > 0)
                    {
                        // Rows left after the loop are flushed as one last batch unless the export
                        // was cancelled.
                        var rowsToWrite = new List<RowInterface>();
                        rowsToWrite.AddRange(BufferRows);
                        BufferRows.Clear();
                        if (SelectedTab == 3) QueueExcelRows(rowsToWrite);
                        else WriteQueue.Enqueue(() => WriteData(rowsToWrite, result.Columns, result.Item));
                    }

                    // At the end of each result
                    if (SelectedTab == 1)
                        WriteQueue.Enqueue(() => { if (!ProgressBar.IsCancel) FileWrite?.Write(Environment.NewLine + "]"); });

                    // A queued write closes the JSON array after the last batch. SQL results are
                    // separated by a queued line break. For Excel, a queued action finishes the
                    // workbook with status updates, aborts it on cancel or failure, and always
                    // disposes it so the next result can create a new one.
                    if (SelectedTab == 2)
                        WriteQueue.Enqueue(() => FileWrite?.Write(Environment.NewLine));
                    else if (SelectedTab == 3)
                        ExcelQueue?.Enqueue(() =>
                        {
                            try
                            {
                                if (!ProgressBar.IsCancel) ExcelWriter?.Complete(status => ProgressBar.UpdateStatus(status, true));
                            }
                            catch (Exception ex)
                            {
                                AppDelegate.Logger($"Excel export complete failed: {ex}");
                                Application.Current.Dispatcher.BeginInvoke(new Action(() => ProgressBar.ReportError("Export failed: " + ex.Message, "Error")));
                                ProgressBar.IsCancel = true;
                            }
                            finally
                            {
                                if (ProgressBar.IsCancel) ExcelWriter?.Abort();
                                ExcelWriter?.Dispose();
                                ExcelWriter = null;
                            }
                        });

                    // Reset FirstRow for the next result table
                    if (SelectedTab == 3) FirstRow = true;
                    else WriteQueue.Enqueue(() => { FirstRow = true; if (SelectedTab != 2) resultWriter?.Close(); });

                    // FirstRow is reset and the per-result writer closed inside the queue, after
                    // this result's batches; the SQL writer stays open. The result whose Index
                    // reaches Results.Count is handled as the last one. For Excel,
                    // FinishExcelExport drains and closes everything; for the text formats, a
                    // queued action closes FileWrite and both windows on the UI thread and reports
                    // completion unless cancelled.
                    if (result.Index >= Results.Count)
                    {
                        if (SelectedTab == 3)
                        {
                            finishedExcelExport = true;
                            FinishExcelExport();
                        }
                        else
                        {
                            WriteQueue.Enqueue(() =>
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    FileWrite?.Close();
                                    ProgressBar.Close();
                                    Close();
                                    if (!ProgressBar.IsCancel) ProgressBar.CompleteTransfer();
                                });
                            });
                        }
                    }
                }

                // An Excel export that was cancelled before the last result still needs
                // FinishExcelExport to release the queue and writer and to close the windows; the
                // flag keeps it from running twice.
                if (SelectedTab == 3 && ProgressBar.IsCancel && !finishedExcelExport) FinishExcelExport();
            });

            // The window is hidden rather than closed because the background task still uses its
            // fields and closes it when finished.
            Hide();
            SaveSetting();
        }

        /// <summary>
        /// Runs on WriteQueue for CSV, JSON and SQL batches. It first updates the batch sizing,
        /// then adds the batch to Count before writing so progress reflects rows handed to the
        /// writer, then formats the rows for the selected tab.
        /// </summary>
        private void WriteData(List<RowInterface> rows, List<ColumnInterface> cols, Drivers.SQL.Base.SQLItem item)
        {
            if (ProgressBar.IsCancel) return;

            // Estimate the average row size from each batch so the next
            // flush threshold lands near TargetBufferBytes.
            if (rows.Count > 0)
            {
                // Worked example: with an estimate of 500 and a batch measured at 1500 bytes per
                // row, 500 * 0.7 + 1500 * 0.3 = 800, and 20,000,000 / 800 gives a threshold of
                // 25000 rows. An estimate and batch both at 100 give 200000, clamped to 100000;
                // 40000 bytes per row gives 500, raised to 1000. The flush timer also restarts
                // here.
                long batchBytes = DatabaseHelper.EstimateBytesPerRow(rows, cols, 20);
                EstimatedBytesPerRow = (long)(EstimatedBytesPerRow * 0.7 + batchBytes * 0.3); // Weighted smoothing
                int newThreshold = EstimatedBytesPerRow > 0 ? (int)(TargetBufferBytes / EstimatedBytesPerRow) : InitialFlushThreshold;
                CurrentFlushThreshold = newThreshold < MinFlushThreshold ? MinFlushThreshold : (newThreshold > MaxFlushThreshold ? MaxFlushThreshold : newThreshold);
                LastFlushTime = DateTime.UtcNow;
            }
            var bufferWrite = new System.Text.StringBuilder();

            if (SelectedTab == 3)
            {
                QueueExcelRows(rows);
                return;
            }

            Count += rows.Count;

            switch (SelectedTab)
            {
                // CSV lines are joined by putting the chosen line break before every line except
                // the result's first, so the file ends without a line break after the last row;
                // the header written earlier already ends with one.
                case 0:
                    // Write to file
                    foreach (var row in rows)
                    {
                        if (ProgressBar.IsCancel) return;
                        string data =
                            DatabaseHelper.GetCSVLine(
                                row,
                                cols,
                                SwapChar,
                                DelimiterChar,
                                DecimalChar,
                                IsConvertNullToEmpty,
                                IsConvertLinebreakToSpace,
                                false);
                        if (FirstRow)
                        {
                            FirstRow = false;
                            bufferWrite.Append(data);
                        }
                        else
                        {
                            bufferWrite.Append(NewLineChar);
                            bufferWrite.Append(data);
                        }
                    }

                    break;

                // Each JSON object except the result's first is preceded by a comma and the
                // platform newline, matching the bracket and newline written at the start of the
                // file. A formatting error cancels the whole export.
                case 1:
                    // Write to file
                    try
                    {
                        foreach (var row in rows)
                        {
                            if (ProgressBar.IsCancel) return;
                            string data =
                                DatabaseHelper.GetJSONLine(DatabaseSv, row, cols, false);
                            if (FirstRow)
                            {
                                FirstRow = false;
                                bufferWrite.Append(data);
                            }
                            else
                            {
                                bufferWrite.Append(',');
                                bufferWrite.Append(Environment.NewLine);
                                bufferWrite.Append(data);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppDelegate.Logger($"JSON export failed: {ex}");
                        Application.Current.Dispatcher.Invoke(() => ProgressBar.ReportError("Export failed: " + ex.Message, "Error"));
                        ProgressBar.IsCancel = true;
                        return;
                    }

                    break;

                // SQL is written straight to FileWrite instead of through the string buffer, and
                // every block after the first of a result starts on a new line.
                case 2:
                    // Write to file in SQL batch format
                    if (ProgressBar.IsCancel) return;
                    
                    try
                    {
                        // Ensure we start on a new line if this isn't the first block
                        bool isFirstBlock = FirstRow;
                        FirstRow = false;

                        if (FileWrite == null) break;

                        if (!isFirstBlock)
                        {
                            FileWrite.Write(Environment.NewLine);
                        }
                        DatabaseHelper.WriteSQLLinesToWriter(FileWrite, DatabaseSv, item, rows, cols);
                        ProgressBar.UpdateProgress(Count);
                    }
                    catch (Exception ex)
                    {
                        AppDelegate.Logger($"SQL export failed: {ex}");
                        Application.Current.Dispatcher.Invoke(() => ProgressBar.ReportError("Export failed: " + ex.Message, "Error"));
                        ProgressBar.IsCancel = true;
                        return;
                    }

                    break;
            }

            // Only CSV and JSON get past this point. The buffered text goes out in one Write call
            // per batch, and a write error sets the cancel flag, which stops the loop and later
            // queued batches.
            if (SelectedTab == 2 || SelectedTab == 3) return;

            // CSV/JSON go through the queued StreamWriter path.
            try
            {
                if (FileWrite == null) return;

                FileWrite.Write(bufferWrite.ToString());
                ProgressBar.UpdateProgress(Count);
            }
            catch (Exception ex)
            {
                AppDelegate.Logger($"Export write failed: {ex}");
                Application.Current.Dispatcher.Invoke(() => ProgressBar.ReportError("Export failed: " + ex.Message, "Error"));
                ProgressBar.IsCancel = true;
                return;
            }
        }

        /// <summary>
        /// Ends an Excel export from the background thread. Unless cancelled, it waits for all
        /// queued writes, and a stored queue error is rethrown so it is handled like any other
        /// failure. The queue and writer are always released, with the workbook aborted when
        /// cancelled. The UI thread then reports any error, closes both windows and marks the
        /// transfer complete only if it was not cancelled.
        /// </summary>
        private void FinishExcelExport()
        {
            Exception exportError = null;
            try
            {
                if (!ProgressBar.IsCancel)
                {
                    ProgressBar.UpdateStatus("Writing Excel rows...");
                    ExcelQueue?.Drain(() => ProgressBar.IsCancel);
                }
                if (!ProgressBar.IsCancel && ExcelQueue?.Error != null) throw ExcelQueue.Error;
            }
            catch (Exception ex)
            {
                exportError = ex;
                AppDelegate.Logger($"Excel export complete failed: {ex}");
                ProgressBar.IsCancel = true;
            }
            finally
            {
                ExcelQueue?.Dispose();
                ExcelQueue = null;
                if (ProgressBar.IsCancel) ExcelWriter?.Abort();
                ExcelWriter?.Dispose();
                ExcelWriter = null;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (exportError != null) ProgressBar.ReportError("Export failed: " + exportError.Message, "Error");
                FileWrite?.Close();
                ProgressBar.Close();
                Close();
                if (!ProgressBar.IsCancel) ProgressBar.CompleteTransfer();
            });
        }

        /// <summary>
        /// Hands a batch to the Excel queue after waiting for space. The rows are copied so the
        /// queued action holds its own list. That action writes the rows and sets Count to the
        /// running Excel total, which then drives the progress bar.
        /// </summary>
        private void QueueExcelRows(List<RowInterface> rows)
        {
            if (rows.Count == 0 || ProgressBar.IsCancel) return;
            try
            {
                WaitForExcelQueueCapacity();
                if (ProgressBar.IsCancel) return;
                var rowsToWrite = rows.ToList();
                ExcelQueue?.Enqueue(() =>
                {
                    if (ProgressBar.IsCancel) return;
                    ProgressBar.UpdateStatus("Writing Excel rows...");
                    ExcelWriter?.WriteRows(rowsToWrite);
                    ExcelWrittenRows += rowsToWrite.Count;
                    Count = ExcelWrittenRows;
                    ProgressBar.UpdateProgress(ExcelWrittenRows);
                });
            }
            catch (Exception ex)
            {
                HandleExcelExportError("Excel export failed", ex);
            }
        }

        private void WaitForExcelQueueCapacity()
        {
            try
            {
                ExcelQueue?.WaitForCapacity(() => ProgressBar.IsCancel);
            }
            catch (Exception ex)
            {
                HandleExcelExportError("Excel export failed", ex);
            }
        }

        private void WaitForExcelQueueDrained()
        {
            try
            {
                ExcelQueue?.Drain(() => ProgressBar.IsCancel);
            }
            catch (Exception ex)
            {
                HandleExcelExportError("Excel export failed", ex);
            }
        }

        /// <summary>
        /// Shared failure path for Excel queue waits and enqueues: it logs the error, sets the
        /// cancel flag that every stage checks, cancels queued Excel work and shows the message on
        /// the UI thread.
        /// </summary>
        private void HandleExcelExportError(string message, Exception ex)
        {
            AppDelegate.Logger($"{message}: {ex}");
            ProgressBar.IsCancel = true;
            ExcelQueue?.Cancel();
            Application.Current.Dispatcher.Invoke(() => ProgressBar.ReportError("Export failed: " + ex.Message, "Error"));
        }

        /// <summary>
        /// When the custom delimiter entry is picked, a dialog asks for the value; a cancelled
        /// dialog or empty text puts the selection back to comma.
        /// </summary>
        private void SelectDelimiter(object sender, EventArgs e)
        {
            if (CsvExportOptionHelper.IsCustomDelimiterSelected(DelimiterList))
            {
                SimpleInputWindow dialog = new SimpleInputWindow(Localizer.Localized("Delimiter"))
                {
                    Owner = this
                };

                if (dialog.ShowInputDialog() &&
                    !string.IsNullOrEmpty(dialog.ValueTextBox.Text))
                {
                    CsvExportOptionHelper.SelectCustomDelimiterValue(DelimiterList, dialog.ValueTextBox.Text);
                }
                else CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, ",");
            }
        }

        private string GetSwapChar()
        {
            return CsvExportOptionHelper.GetSelectedQuoteValue(SwapList);
        }

        /// <summary>
        /// Maps the escaped text shown in the line break list to the real characters, so the entry
        /// written as backslash r backslash n gives a carriage return plus line feed; any other
        /// text falls back to a line feed.
        /// </summary>
        private string GettLineBreakChar()
        {
            switch (LineBreakList.Text)
            {
                case "\\n":
                    return "\n";

                case "\\r\\n":
                    return "\r\n";

                case "\\r":
                    return "\r";

                default:
                    return "\n";
            }
        }

        private string GetDelimiterChar()
        {
            return CsvExportOptionHelper.GetSelectedDelimiterValue(DelimiterList);
        }
    }
}
