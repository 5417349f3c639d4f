/*
 * Exports a captured query result to a CSV, JSON, SQL or Excel file chosen through a save dialog.
 * Export picks the format from the selected tab and runs a Prepare step that writes or clears the
 * file's beginning. It then starts a background task that buffers snapshot rows and hands batches
 * either to WriteQueue (text formats, via WriteData) or to the Excel queue (via QueueExcelRows).
 * Batch size adapts to the estimated bytes per row, and a full queue makes the reading loop wait.
 * The last queued step or FinishExport closes the writer, the progress window and this window on
 * the UI thread. FirstRow, Count, SelectedTab, FileWrite and the flush state are shared between
 * the reading task and the queued writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class ExportResultWindow : Window
    {
        /// <summary>
        /// Replaced by ProgressBar.WorkingDatabase once the transfer begins; the JSON and SQL line
        /// builders in WriteData use whatever value it holds then.
        /// </summary>
        public DatabaseService DatabaseSv;
        /// <summary>
        /// Set from ResultExportSnapshot.Capture in the constructor, so the export loop walks this
        /// list rather than the caller's list.
        /// </summary>
        public readonly List<RowInterface> Rows;
        public readonly List<ColumnInterface> Columns;
        public readonly ProgressBarWindow ProgressBar;
        /// <summary>
        /// Text-format batches, the JSON closing bracket, the final close step and OnClosed's
        /// writer cleanup are all enqueued here, so each is placed behind the writes queued before
        /// it.
        /// </summary>
        private readonly Threading.SerialQueue WriteQueue = new Threading.SerialQueue();

        public SQLItem Item;
        /// <summary>
        /// Rows read by the background loop collect here until a flush moves them into a fresh
        /// list; the list is cleared right after each copy.
        /// </summary>
        private readonly List<RowInterface> BufferRows = new List<RowInterface>();
        /// <summary>
        /// The CSV options below are defaults only; PrepareCSV overwrites them from the UI before
        /// any row is formatted.
        /// </summary>
        private string SwapChar = "\"";
        private string NewLineChar = "\n";
        private string DelimiterChar = ",";
        private string DecimalChar = ".";
        private bool IsConvertNullToEmpty = false;
        private bool IsConvertLinebreakToSpace = false;
        private string FilePath = "";
        /// <summary>
        /// Shared across batches, so only the first row of the whole file is written without a
        /// leading separator (a newline for CSV, ",\n" for JSON), and only the first SQL batch
        /// skips the newline between batches.
        /// </summary>
        private bool FirstRow = true;
        /// <summary>
        /// Columns picked by GetColumns when Export starts; each queued batch captures this list.
        /// </summary>
        private List<ColumnInterface> Cols = new List<ColumnInterface>();
        private int SelectedTab = 0;
        /// <summary>
        /// Running total of rows passed to WriteData for text formats; it is the value sent to the
        /// progress bar.
        /// </summary>
        int Count = 0;
        private StreamWriter FileWrite;
        private ExcelExportWriter ExcelWriter;
        private ExportWriteQueue ExcelQueue;
        /// <summary>
        /// Rows actually written by Excel queue actions; PrepareExcel resets it to zero.
        /// </summary>
        private int ExcelWrittenRows;
        private int LastProgressValue;

        /// <summary>
        /// Batches aim at about 20 MB of output. WriteData sets the row threshold to
        /// TargetBufferBytes / EstimatedBytesPerRow, clamped to 1000..100000; at 500 bytes per row
        /// that gives 40,000 rows.
        /// </summary>
        private const int TargetBufferBytes = 20_000_000;
        private const int MinFlushThreshold = 1000;
        private const int MaxFlushThreshold = 100000;
        private const int InitialFlushThreshold = 10000;
        /// <summary>
        /// A buffer that is not empty is also flushed once more than two seconds have passed since
        /// the last flush, so slowly produced rows still reach the file.
        /// </summary>
        private const double MaxWaitSeconds = 2.0;
        private const int ProgressUpdateInterval = 5000;
        private const int ProgressUpdateIntervalMs = 250;

        // Dynamic state
        private int CurrentFlushThreshold = InitialFlushThreshold;
        /// <summary>
        /// Starting guess for the blended row-size estimate that WriteData updates from each batch.
        /// </summary>
        private long EstimatedBytesPerRow = 500;
        /// <summary>
        /// Set to the current time when Export starts the loop, and again by WriteData after each
        /// non-empty batch.
        /// </summary>
        private DateTime LastFlushTime = DateTime.MinValue;
        private DateTime LastProgressUpdateTime = DateTime.MinValue;

        /// <summary>
        /// Reports progress only when the value has grown by at least 5000 since the last report or
        /// 250 ms have passed. For example, after reporting 10,000, a call with 12,000 made 100 ms
        /// later is skipped and a call with 15,000 is reported.
        /// </summary>
        private void UpdateProgressThrottled(int value)
        {
            DateTime now = DateTime.UtcNow;

            // Update only if:
            // 1. We've transferred enough new data (5000 rows)
            // 2. OR enough time has passed (250ms)
            if (value - LastProgressValue >= ProgressUpdateInterval ||
                (now - LastProgressUpdateTime).TotalMilliseconds >= ProgressUpdateIntervalMs)
            {

                LastProgressValue = value;
                LastProgressUpdateTime = now;

                ProgressBar.UpdateProgress(value);
            }
        }
        /// <summary>
        /// Builds the progress window before InitializeComponent, and sets its minimum to 0; the
        /// maximum is set in Export once the row count is known. The default file name comes from
        /// the table name only when useTableNameDefault is set and item is not null; otherwise it
        /// comes from the result index, which defaults to 1. LoadSetting runs after
        /// InitializeComponent because it writes into the controls.
        /// </summary>
        public ExportResultWindow(
            DatabaseService databaseSv,
            SQLItem item,
            List<RowInterface> rows,
            List<ColumnInterface> columns,
            int? resultIndex = null,
            bool useTableNameDefault = false)
        {
            DatabaseSv = databaseSv;
            Item = item;
            Rows = ResultExportSnapshot.Capture(rows, columns);
            Columns = columns;
            ProgressBar = new ProgressBarWindow(databaseSv);
            ProgressBar.InitializeComponent();
            ProgressBar.ProgressBar.Minimum = 0;
            InitializeComponent();

            ExportFileNameContext fileNameContext = useTableNameDefault && item != null
                ? ExportFileNameContext.ForTable(databaseSv, item.Name, item.Schema)
                : ExportFileNameContext.ForResult(databaseSv, resultIndex ?? 1);
            FileNameControl.ConfigureForExport(fileNameContext);
            ColumnTextBox.TextChanged += new TextChangedEventHandler(ColumnTextBoxChanged);
            LoadSetting();

            LoadTheme();
        }
        private void LoadTheme()
        {
            ExportTabView.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AppWindowSurfaceBrush");
            ExportTabView.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ControlBorderColorBrush");
        }
        /// <summary>
        /// Cancels the Excel queue first so that any wait on it can end. The queue reference is
        /// copied because FinishExport may set the field to null. Disposal of the writers is
        /// enqueued on WriteQueue so it is placed behind text batches already queued. The Excel
        /// writer is aborted rather than only disposed when the transfer was cancelled.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ExcelQueue?.Cancel();
            ExportWriteQueue queue = ExcelQueue;
            WriteQueue.Enqueue(() =>
            {
                queue?.Dispose();
                if (ProgressBar.IsCancel)
                {
                    ExcelWriter?.Abort();
                }
                ExcelWriter?.Dispose();
                ExcelWriter = null;
                FileWrite?.Close();
                FileWrite = null;
            });
            // The progress window is closed together with this one.
            ProgressBar.Close();
            base.OnClosed(e);
        }
        private void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Fills the controls from the app settings. Settings stored as "Not…" flags are inverted
        /// for the checkboxes, an empty delimiter becomes "," and an empty decimal mark becomes
        /// ".". The normalized quote value is written back, and the settings are saved because
        /// these defaults may have changed them.
        /// </summary>
        private void LoadSetting()
        {
            Models.Setting.Setting Setting = AppDelegate.AppSetting;
            CompressGzipCheckbox.IsChecked = Setting.ExportTableSQLCompressGzip;
            ConvertNullToEmpty.IsChecked = !Setting.ExportTableCSVNotConvertNullToEmpty;
            ConvertLinebreakToSpace.IsChecked = Setting.ExportTableCSVReplaceLineBreakWithSpace;
            IncludeHeaderButton.IsChecked = !Setting.ExportTableCSVNotIncludeFieldName;
            if (string.IsNullOrEmpty(Setting.ExportTableCSVTerminate))
            {
                Setting.ExportTableCSVTerminate = ",";
            }
            CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, Setting.ExportTableCSVTerminate);
            string quoteValue = CsvExportOptionHelper.NormalizeQuoteValue(Setting.ExportTableCSVSwap);
            Setting.ExportTableCSVSwap = quoteValue;
            CsvExportOptionHelper.SelectQuoteValue(SwapList, quoteValue);
            LineBreakList.SelectedIndex = Setting.ExportTableCSVLineBreak;
            if (string.IsNullOrEmpty(Setting.ExportTableCSVDecimal))
            {
                Setting.ExportTableCSVDecimal = ".";
            }
            DecimalList.Text = Setting.ExportTableCSVDecimal;
            Setting.Save();
        }
        /// <summary>
        /// Mirrors LoadSetting, inverting the checkbox states back into the "Not…" flags.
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
        /// <summary>
        /// Used for the SQL tab with gzip compression. An empty column list means GetColumns
        /// reported an unknown column or the result has no columns, and nothing is exported. A
        /// placeholder SQLItem is used when there is no item, but it is only a local and this.Item
        /// is left unchanged. SaveSetting is handed to SqlGzipExport.Run as a callback.
        /// </summary>
        private void ExportGzip()
        {
            List<ColumnInterface> Columns = GetColumns();
            if (Columns.Count == 0)
                return;

            SQLItem Item = this.Item ?? new SQLItem("", "untitled_schema", "untitled_name", "table", DatabaseSv.database);
            SqlGzipExport.Run(
                this,
                DatabaseSv,
                FileNameControl.GetSafeFileName(),
                export => export.ExportResults(new List<ResultData> {
                    new ResultData(1, Item, Rows, Columns)
                }),
                SaveSetting,
                detail: "");
        }

        /// <summary>
        /// Runs on the UI thread as an async void handler: it picks the format, asks for the path,
        /// prepares the file, starts the transfer, then starts the background loop without awaiting
        /// it. It hides the window and saves the settings right away.
        /// </summary>
        private async void Export(object sender, RoutedEventArgs e)
        {
            if (ExportTabView.SelectedIndex == 2 && CompressGzipCheckbox.IsChecked.GetValueOrDefault())
            {
                ExportGzip();
                return;
            }
            string ext = "";
            string FileName = FileNameControl.GetSafeFileName();
            string filter = "";
            // SelectedTab and Cols are fixed here; the background loop and WriteData read these
            // fields, not the live controls.
            SelectedTab = ExportTabView.SelectedIndex;
            Cols = GetColumns();
            if (Cols.Count == 0) return;
            switch (SelectedTab)
            {
                case 0: { ext = "csv"; filter = "CSV File (*.csv)|*.csv|All Files (*.*)|*.*"; break; }
                case 1: { ext = "json"; filter = "JSON File (*.json)|*.json|All Files (*.*)|*.*"; break; }
                // For SQL the placeholder item is stored in the field, because WriteData's SQL
                // case writes nothing when Item is null.
                case 2: { if (Item == null) { Item = new SQLItem("", "untitled_schema", "untitled_name", "table", DatabaseSv.database); } ext = "sql"; filter = "SQL File (*.sql)|*.sql|All Files (*.*)|*.*"; break; }
                case 3: { ext = "xlsx"; filter = "Excel File (*.xlsx)|*.xlsx|All Files (*.*)|*.*"; break; }
            }
            SaveFileDialog dlg = new SaveFileDialog() { Filter = filter, DefaultExt = ext, FileName = FileName };
            bool? result = dlg.ShowDialog();
            // Closing the dialog without a file marks the transfer as cancelled and ends the
            // export.
            if (result != true)
            {
                ProgressBar.IsCancel = true;
                return;
            }
            FilePath = dlg.FileName;
            bool IsSuccess = false;
            // The Prepare step writes the file's beginning (CSV header or JSON "[\n") or deletes
            // an old file (CSV, SQL); a false result stops the export with a generic write error.
            switch (SelectedTab)
            {
                case 0: { IsSuccess = PrepareCSV(); break; }
                case 1: { IsSuccess = PrepareJSON(); break; }
                case 2: { IsSuccess = PrepareSQL(); break; }
                case 3: { IsSuccess = PrepareExcel(); break; }
            }
            if (!IsSuccess)
            {
                ProgressBar.ReportError($"{Localizer.Localized("Couldnt_write_file")}", Localizer.Localized("Error"));
                return;
            }
            // A connection is requested only for the SQL tab; a false result ends the export
            // before anything is read.
            if (!await ProgressBar.BeginTransferAsync(this, needsConnection: SelectedTab == 2, FilePath))
                return;
            DatabaseSv = ProgressBar.WorkingDatabase;
            ProgressBar.FileName.Content = dlg.SafeFileName;
            // The progress maximum and total are the snapshot's row count.
            int total = Rows.Count;
            ProgressBar.ProgressBar.Maximum = total;
            ProgressBar.Total = total;
            if (SelectedTab != 3)
            {
                try
                {
                    // Opened after Prepare has already written its header or prologue to FilePath;
                    // the last argument lets the writer see cancellation.
                    FileWrite = new TransferTextWriter(FilePath, true, Encoding.UTF8, 64 * 1024, () => ProgressBar.IsCancel);
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger("Export write file error: " + ex.Message);
                    ProgressBar.ReportError($"{ex.Message}", Localizer.Localized("Error"));
                    return;
                }
            }
            // Starting point for the two-second timeout flush.
            LastFlushTime = DateTime.UtcNow;
            if (SelectedTab == 3)
            {
                ProgressBar.UpdateStatus("Reading rows...", false);
            }
            // The task is not awaited. Each row goes into BufferRows, and a full or timed-out
            // buffer is copied into a new list and queued. Cancellation stops the loop at the next
            // row.
            Task.Run(() =>
            {
                foreach (var row in Rows)
                {
                    if (ProgressBar.IsCancel)
                    {
                        break;
                    }

                    BufferRows.Add(row);
                    double secSinceFlush = (DateTime.UtcNow - LastFlushTime).TotalSeconds;
                    bool flushByThreshold = (BufferRows.Count >= CurrentFlushThreshold);
                    bool flushByTimeout = (BufferRows.Count > 0 && secSinceFlush > MaxWaitSeconds);

                    // Excel batches flush on the threshold or the timeout; otherwise, if the
                    // buffer grows beyond twice the threshold, the loop blocks until the Excel
                    // queue has room.
                    if (SelectedTab == 3)
                    {
                        if (flushByThreshold || flushByTimeout)
                        {
                            List<RowInterface> RowsToWrite = new List<RowInterface>();
                            RowsToWrite.AddRange(BufferRows);
                            BufferRows.Clear();
                            QueueExcelRows(RowsToWrite);
                        }
                        else if (BufferRows.Count > CurrentFlushThreshold * 2)
                        {
                            WaitForExcelQueueCapacity();
                        }
                    }
                    else
                    {
                        // Text batches are queued only while fewer than 8 are pending; otherwise
                        // rows keep collecting. Past twice the threshold (for example 20,001 rows
                        // at a threshold of 10,000), the loop sleeps in 25 ms steps until 6 or
                        // fewer are pending or the export is cancelled.
                        if (flushByThreshold && WriteQueue.Count < 8)
                        {
                            List<RowInterface> RowsToWrite = new List<RowInterface>();
                            RowsToWrite.AddRange(BufferRows);
                            BufferRows.Clear();
                            // The current column list is captured so that each queued batch keeps
                            // the list it was queued with.
                            var list = Cols;
                            WriteQueue.Enqueue(() => WriteData(RowsToWrite, list));
                        }
                        else if (flushByTimeout && WriteQueue.Count < 8)
                        {
                            List<RowInterface> RowsToWrite = new List<RowInterface>();
                            RowsToWrite.AddRange(BufferRows);
                            BufferRows.Clear();
                            var list = Cols;
                            WriteQueue.Enqueue(() => WriteData(RowsToWrite, list));
                        }
                        else if (BufferRows.Count > CurrentFlushThreshold * 2)
                        {
                            while (!ProgressBar.IsCancel && WriteQueue.Count > 6)
                            {
                                System.Threading.Thread.Sleep(25);
                            }
                        }
                    }
                }
                // Whatever is left in the buffer after the loop becomes a final batch, unless the
                // export was cancelled.
                if (!ProgressBar.IsCancel && BufferRows.Count > 0)
                {
                    List<RowInterface> RowsToWrite = new List<RowInterface>();
                    RowsToWrite.AddRange(BufferRows);
                    BufferRows.Clear();
                    var list = Cols;
                    if (SelectedTab == 3)
                    {
                        QueueExcelRows(RowsToWrite);
                    }
                    else
                    {
                        WriteQueue.Enqueue(() => WriteData(RowsToWrite, list));
                    }
                }

                // The closing bracket is queued after the last JSON batch to match the "[\n"
                // written by PrepareJSON; it is skipped when cancelled.
                if (SelectedTab == 1)
                {
                    WriteQueue.Enqueue(() => { if (!ProgressBar.IsCancel) FileWrite?.Write("\n]"); });
                }
                // For Excel, FinishExport runs on this worker thread: it drains the queue,
                // completes the workbook and then closes the windows.
                if (SelectedTab == 3)
                {
                    FinishExport();
                }
                else
                {
                    // The close step is queued last so it follows every queued batch. It runs
                    // through the dispatcher because it closes windows, and it reports completion
                    // only when not cancelled.
                    WriteQueue.Enqueue(() =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            FileWrite?.Close();
                            ProgressBar.Close();
                            Close();
                            if (!ProgressBar.IsCancel)
                            {
                                ProgressBar.CompleteTransfer();
                            }
                        });
                    });
                }
            });
            // The window is only hidden here; the close step at the end of the export closes it.
            Hide();
            SaveSetting();
        }

        /// <summary>
        /// Called for each queued batch. It blends a 20-row size sample into the estimate (70% old,
        /// 30% sample), so an old 500 and a sample of 1500 give 800 bytes per row. That gives a
        /// threshold of 20,000,000 / 800 = 25,000 rows, which the reading loop uses for later
        /// flushes. It then formats the batch for the current tab and writes it.
        /// </summary>
        private void WriteData(List<RowInterface> rows, List<ColumnInterface> columns)
        {
            if (ProgressBar.IsCancel) return;

            if (rows.Count > 0)
            {
                var sampleBytes = DatabaseHelper.EstimateBytesPerRow(rows, columns, 20);
                EstimatedBytesPerRow = (long)(EstimatedBytesPerRow * 0.7 + sampleBytes * 0.3);

                var newThreshold = EstimatedBytesPerRow > 0 ? (int)(TargetBufferBytes / EstimatedBytesPerRow) : InitialFlushThreshold;
                CurrentFlushThreshold = Math.Max(MinFlushThreshold, Math.Min(MaxFlushThreshold, newThreshold));

                LastFlushTime = DateTime.UtcNow;
            }
            StringBuilder stringBuilder = new StringBuilder();

            // Excel batches are passed to the Excel queue rather than formatted here.
            if (SelectedTab == 3)
            {
                QueueExcelRows(rows);
                return;
            }

            // Count is increased before formatting, so the progress value after the write is the
            // cumulative row total.
            Count += rows.Count;
            switch (SelectedTab)
            {
                case 0:
                    {
                        foreach (var e in rows)
                        {
                            if (ProgressBar.IsCancel) return;

                            // Each row goes onto a new line, and the header written by PrepareCSV
                            // already ends with NewLineChar, so the first data row follows it
                            // directly.
                            string line = DatabaseHelper.GetCSVLine(e, columns, SwapChar, DelimiterChar, DecimalChar, IsConvertNullToEmpty, IsConvertLinebreakToSpace, true);
                            if (FirstRow)
                            {
                                FirstRow = false;
                                stringBuilder.Append(line);
                            }
                            else
                            {
                                stringBuilder.Append(NewLineChar); stringBuilder.Append(line);
                            }
                        }

                        break;
                    }
                case 1:
                    {
                        try
                        {
                            foreach (var e in rows)
                            {
                                if (ProgressBar.IsCancel) return;
                                // Rows are joined with ",\n" inside the "[\n" … "\n]" frame
                                // written around the batches.
                                string line = DatabaseHelper.GetJSONLine(DatabaseSv, e, columns, true);

                                if (FirstRow)
                                {
                                    FirstRow = false;
                                    stringBuilder.Append(line);
                                }
                                else
                                {
                                    stringBuilder.Append(",\n");
                                    stringBuilder.Append(line);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            AppDelegate.Logger($"JSON export failed: {e}");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ProgressBar.ReportError("Export failed: " + e.Message, "Error");
                            });
                            // Setting cancel stops the reading loop, and later queued batches then
                            // return without writing.
                            ProgressBar.IsCancel = true;
                            return;
                        }

                        break;
                    }
                case 2:
                    {
                        if (ProgressBar.IsCancel) return;
                        if (Item != null)
                        {
                            try
                            {
                                // FirstRow is cleared even when no writer is open, so only the
                                // first batch in the file has no Environment.NewLine before it.
                                bool IsFirstRow = FirstRow;
                                FirstRow = false;
                                if (FileWrite == null)
                                {
                                    return;
                                }
                                if (!IsFirstRow) { FileWrite.Write(Environment.NewLine); }
                                // SQL lines go straight to the file writer instead of through the
                                // StringBuilder.
                                DatabaseHelper.WriteSQLLinesToWriter(FileWrite, DatabaseSv, Item, rows, columns);
                                ProgressBar.UpdateProgress(Count);
                            }
                            catch (Exception e)
                            {
                                AppDelegate.Logger($"SQL export failed: {e}");
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ProgressBar.ReportError("Export failed: " + e.Message, "Error");
                                });
                                ProgressBar.IsCancel = true;
                            }
                        }

                        break;
                    }
            }

            // CSV and JSON write each batch as a single string; a write failure is logged, shown
            // and turned into a cancellation.
            if (SelectedTab != 2 && SelectedTab != 3) //this part for CSV, JSON
            {
                try
                {
                    FileWrite?.Write(stringBuilder.ToString());
                    ProgressBar.UpdateProgress(Count);
                }
                catch (Exception e)
                {
                    AppDelegate.Logger($"Export write failed: {e}");
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressBar.ReportError("Export failed: " + e.Message, "Error");
                    });
                    ProgressBar.IsCancel = true;
                }
            }
        }

        /// <summary>
        /// Choosing the custom delimiter opens an input dialog; a cancelled dialog or empty input
        /// falls back to a comma.
        /// </summary>
        private void SelectDelimiter(object sender, EventArgs e)
        {
            if (CsvExportOptionHelper.IsCustomDelimiterSelected(DelimiterList))
            {
                var inputWindow = new SimpleInputWindow(
                    Localizer.Localized("Delimiter"),
                    "", "",
                    null,
                    null)
                {
                    Owner = this
                };
                if (inputWindow.ShowInputDialog())
                {
                    if (inputWindow.ValueTextBox.Text is string value && !string.IsNullOrEmpty(value))
                    {
                        CsvExportOptionHelper.SelectCustomDelimiterValue(DelimiterList, value);
                        return;
                    }
                }
                CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, ",");
            }
        }

        /// <summary>
        /// With no tokens the full Columns list itself is returned. Otherwise columns follow the
        /// token order, using the first exact, case-sensitive name match for each token, so the
        /// tokens "name","id" give [name, id] whatever the result's order, and a repeated token
        /// gives a repeated column. Any token with no matching column shows an error and returns an
        /// empty list, which callers treat as "stop".
        /// </summary>
        private List<ColumnInterface> GetColumns()
        {
            List<ColumnInterface> cols = new List<ColumnInterface>();
            var tokens = ColumnTextBox.GetTokensIncludingText();

            // If no tokens, return all columns
            if (tokens.Count == 0)
            {
                return Columns;
            }

            // Find matching columns for each token (preserving token order)
            foreach (var token in tokens)
            {
                foreach (var e in Columns)
                {
                    if (token == e.Name)
                    {
                        cols.Add(e);
                        break; // Move to next token
                    }
                }
            }

            List<string> names = Columns.Select(e => e.Name).ToList();
            foreach (var e in tokens)
            {
                if (!names.Contains(e))
                {
                    ProgressBar.ReportError(string.Format(Localizer.Localized("Column_name_does_not_exist_in_result"), e), Localizer.Localized("Error"));
                    return new List<ColumnInterface>();
                }
            }
            return cols;
        }

        /// <summary>
        /// Writes the opening "[\n" that the closing "\n]" in Export pairs with.
        /// </summary>
        private bool PrepareJSON()
        {
            bool success = SystemService.WriteFile("[\n", FilePath);
            return success;
        }
        /// <summary>
        /// Removes any existing file at FilePath before the SQL writer opens it; the result is
        /// DelFile's.
        /// </summary>
        private bool PrepareSQL()
        {
            bool success = SystemService.DelFile(FilePath);
            return success;
        }
        /// <summary>
        /// Copies the CSV options from the UI into fields before the background loop starts reading
        /// them. It deletes any existing file, then, if headers are wanted, writes the column
        /// names, each quoted with SwapChar and joined by DelimiterChar, followed by NewLineChar.
        /// </summary>
        private bool PrepareCSV()
        {
            bool isHeader = IncludeHeaderButton.IsChecked.GetValueOrDefault();
            SwapChar = GetSwapChar();
            NewLineChar = GettLineBreakChar();
            DelimiterChar = GetDelimiterChar();
            DecimalChar = DecimalList.Text;
            IsConvertNullToEmpty = ConvertNullToEmpty.IsChecked.GetValueOrDefault();
            IsConvertLinebreakToSpace = ConvertLinebreakToSpace.IsChecked.GetValueOrDefault();
            bool success = SystemService.DelFile(FilePath);
            if (!success) { return false; }
            if (isHeader)
            {
                return SystemService.WriteFile(string.Join(DelimiterChar, Cols.Select(e=> DatabaseUtils.AddQuote(e.Name, SwapChar))) + NewLineChar, FilePath);
            }
            return success;
        }

        /// <summary>
        /// Checks that the columns can be written to Excel, then replaces any earlier writer
        /// (aborting it if the transfer was cancelled). It starts a new writer and a queue built
        /// with 6, and resets the written-row count; any failure is reported and returns false.
        /// </summary>
        private bool PrepareExcel()
        {
            if (!ExcelExportWriter.ValidateColumns(Cols, out string error))
            {
                ProgressBar.ReportError(error, Localizer.Localized("Error"));
                return false;
            }

            try
            {
                if (ProgressBar.IsCancel)
                {
                    ExcelWriter?.Abort();
                }
                ExcelWriter?.Dispose();
                ExcelWriter = new ExcelExportWriter(FilePath, Cols, forceSharedStrings: false);
                ExcelWriter.Start();

                ExcelQueue?.Dispose();
                ExcelQueue = new ExportWriteQueue(6);
                ExcelWrittenRows = 0;
                return true;
            }
            catch (Exception e)
            {
                AppDelegate.Logger($"Excel export start failed: {e}");
                ProgressBar.ReportError(e.Message, Localizer.Localized("Error"));
                return false;
            }
        }

        /// <summary>
        /// Runs on the worker thread after the last batch. Unless cancelled, it drains the Excel
        /// queue, rethrows an error the queue recorded, and completes the workbook with status
        /// updates. Any exception sets cancel so the finally block aborts the writer, and the queue
        /// and writer fields are always disposed and set to null. The error report and the window
        /// closing then run on the UI thread.
        /// </summary>
        private void FinishExport()
        {
            Exception exportError = null;
            try
            {
                if (SelectedTab == 3 && !ProgressBar.IsCancel)
                {
                    ProgressBar.UpdateStatus("Writing Excel rows...", false);
                    ExcelQueue?.Drain(() => ProgressBar.IsCancel);
                }

                if (SelectedTab == 3 && !ProgressBar.IsCancel && ExcelQueue?.Error != null)
                {
                    throw ExcelQueue.Error;
                }

                if (SelectedTab == 3 && !ProgressBar.IsCancel)
                {
                    ExcelWriter?.Complete(status => ProgressBar.UpdateStatus(status, true));
                }
            }
            catch (Exception e)
            {
                exportError = e;
                AppDelegate.Logger($"Excel export complete failed: {e}");
                ProgressBar.IsCancel = true;
            }
            finally
            {
                ExcelQueue?.Dispose();
                ExcelQueue = null;
                if (ProgressBar.IsCancel)
                {
                    ExcelWriter?.Abort();
                }
                ExcelWriter?.Dispose();
                ExcelWriter = null;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (exportError != null)
                {
                    ProgressBar.ReportError("Export failed: " + exportError.Message, "Error");
                }

                FileWrite?.Close();
                ProgressBar.Close();
                Close();
                if (!ProgressBar.IsCancel)
                {
                    ProgressBar.CompleteTransfer();
                }
            });
        }

        /// <summary>
        /// Blocks until the Excel queue has room, which is the backpressure on the reading loop.
        /// The rows are copied so the queued action has its own list, and each action writes its
        /// rows, adds them to ExcelWrittenRows and reports that total.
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
                    ProgressBar.UpdateStatus("Writing Excel rows...", false);
                    ExcelWriter?.WriteRows(rowsToWrite);
                    ExcelWrittenRows += rowsToWrite.Count;
                    ProgressBar.UpdateProgress(ExcelWrittenRows);
                });
            }
            catch (Exception e)
            {
                HandleExcelExportError("Excel export failed", e);
            }
        }

        /// <summary>
        /// Waits on the Excel queue until it has room or the export is cancelled; any exception
        /// goes to HandleExcelExportError.
        /// </summary>
        private void WaitForExcelQueueCapacity()
        {
            try
            {
                ExcelQueue?.WaitForCapacity(() => ProgressBar.IsCancel);
            }
            catch (Exception e)
            {
                HandleExcelExportError("Excel export failed", e);
            }
        }

        /// <summary>
        /// Sets cancel and cancels the Excel queue so the reading loop and any waits stop, then
        /// shows the error through a blocking dispatcher Invoke.
        /// </summary>
        private void HandleExcelExportError(string message, Exception ex)
        {
            AppDelegate.Logger($"{message}: {ex}");
            ProgressBar.IsCancel = true;
            ExcelQueue?.Cancel();
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
            });
        }
        private void ColumnTextBoxChanged(object sender, TextChangedEventArgs e)
        {

            // The placeholder is shown only while the column box is empty.
            if (String.IsNullOrEmpty(ColumnTextBox.Text))
            {
                ColumnPlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                ColumnPlaceholder.Visibility = Visibility.Hidden;
            }
        }
        private string GetSwapChar()
        {
            return CsvExportOptionHelper.GetSelectedQuoteValue(SwapList);
        }
        /// <summary>
        /// Maps the displayed escape text to the real line break; any other text falls back to
        /// "\n".
        /// </summary>
        private string GettLineBreakChar()
        {
            switch (LineBreakList.Text)
            {
                case "\\n": return "\n";
                case "\\r\\n": return "\r\n";
                case "\\r": return "\r";
                default: return "\n";
            }
        }
        private string GetDelimiterChar()
        {
            return CsvExportOptionHelper.GetSelectedDelimiterValue(DelimiterList);
        }
    }
}
