/*
 * Exports a table's filtered result to a CSV, JSON, SQL or Excel file, or hands a compressed SQL
 * dump to SqlGzipExport. Export reads the chosen tab and options, resolves the columns, asks for a
 * path and runs the matching Prepare step. It then starts the transfer on ProgressBar and enqueues
 * work on DatabaseSv.Queue: a count query that sets the progress maximum, then a streamed row
 * fetch whose chunks reach AppendData. AppendData buffers rows and hands batches either to
 * WriteQueue for the text formats or to ExcelQueue for Excel, and FinishExport closes the writers
 * and both windows. The header, data, post-data statements and footer land in the file in the
 * order they are enqueued on these serial queues, and ProgressBar.IsCancel is the one cancellation
 * flag that all stages check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Layout;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using UserControl = System.Windows.Controls.UserControl;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class ExportFilterResultWindow : Window
    {
        /// <summary>
        /// Set when the window closes and again in FinishExport; ExportGzip checks it after
        /// awaiting the columns so a closed window does not start an export.
        /// </summary>
        private bool IsClosed;
        /// <summary>
        /// Replaced by ProgressBar.WorkingDatabase once the transfer begins, so every action queued
        /// after that point runs against the working service.
        /// </summary>
        public DatabaseService DatabaseSv;
        public readonly SQLItem Item;
        /// <summary>
        /// Its IsCancel flag is shared by the reader, the write queue and the Excel queue, and it
        /// is closed both in OnClosed and in FinishExport.
        /// </summary>
        public readonly ProgressBarWindow ProgressBar;
        /// <summary>
        /// Cache of the full result columns, filled on the first GetColumns call by fetching one
        /// row and reused by later calls.
        /// </summary>
        public List<ColumnInterface> Columns = new List<ColumnInterface>();

        /// <summary>
        /// Runs file writes one at a time in enqueue order, which is what keeps the header, the
        /// data batches, the post-data statements, the footer and the final close in sequence; its
        /// Count also drives backpressure in AppendData.
        /// </summary>
        private readonly Threading.SerialQueue WriteQueue = new Threading.SerialQueue();
        /// <summary>
        /// Rows collected from streamed chunks until a flush; only AppendData adds to it or clears
        /// it.
        /// </summary>
        private readonly List<RowInterface> BufferRows = new List<RowInterface>();
        /// <summary>
        /// Creation statements after the first one returned for the item, held back so they are
        /// written after the data; cleared at the start of each Export.
        /// </summary>
        private readonly List<string> PostDataStatements = new List<string>();

        /// <summary>
        /// Defaults only; PrepareCSV overwrites all four from the current controls before any row
        /// is written.
        /// </summary>
        private string SwapChar = "\"";
        private string NewLineChar = "\n";
        private string DelimiterChar = ",";
        private string DecimalChar = ".";

        private string FilePath = "";
        private List<ColumnInterface> Cols = new List<ColumnInterface>();

        private bool IsConvertNullToEmpty;
        private bool IsConvertLinebreakToSpace;
        /// <summary>
        /// Shared across batches so that only the very first row of the whole export is written
        /// without a leading separator.
        /// </summary>
        private bool FirstRow = true;
        private bool DropTable;
        private bool IncludeStructure;
        private bool IncludeContent;
        /// <summary>
        /// Snapshot of the tab index taken in Export (0 CSV, 1 JSON, 2 SQL, 3 Excel), so the queued
        /// work keeps its format even if the user switches tabs afterwards.
        /// </summary>
        private int SelectedTab;

        /// <summary>
        /// Text-format output, opened after the Prepare step has written the JSON bracket or CSV
        /// header; it is not used for Excel.
        /// </summary>
        private StreamWriter FileWrite;
        private ExcelExportWriter ExcelWriter;
        /// <summary>
        /// Bounded queue of Excel write actions, created with capacity 6 in PrepareExcel and
        /// separate from WriteQueue.
        /// </summary>
        private ExportWriteQueue ExcelQueue;
        /// <summary>
        /// Running total of rows handed to the text formatters, used as the progress value for CSV,
        /// JSON and SQL.
        /// </summary>
        private int Count;
        /// <summary>
        /// Running total of rows passed to ExcelWriter, used as the progress value for Excel.
        /// </summary>
        private int ExcelWrittenRows;
        /// <summary>
        /// Filter and sort supplied by the caller, reused by the count query, the row fetch and the
        /// gzip path.
        /// </summary>
        private readonly string Condition;
        private readonly string OrderBy;

        // --- Adaptive batch sizing ---
        // Target ~20MB per batch in bytes, so queue depth (8) ≈ 160MB max memory.
        private const int TargetBufferBytes = 20_000_000;
        /// <summary>
        /// Bounds for the adaptive threshold: 20_000_000 / 500 bytes gives 40_000 rows; 100 bytes
        /// would give 200_000, clamped to 100_000; 50_000 bytes would give 400, raised to 1_000.
        /// </summary>
        private const int MinFlushThreshold = 1_000;
        private const int MaxFlushThreshold = 100_000;
        private const int InitialFlushThreshold = 10_000;
        /// <summary>
        /// A non-empty buffer older than two seconds since the last flush is flushed even below the
        /// threshold, so slow streams still reach the file.
        /// </summary>
        private const double MaxWaitSeconds = 2.0;
        private const int ProgressUpdateInterval = 5000;
        /// <summary>
        /// Rows to buffer before a flush; AppendData reads it on the reader side while WriteData
        /// rewrites it after each text batch.
        /// </summary>
        private int CurrentFlushThreshold = InitialFlushThreshold;
        /// <summary>
        /// Updated only in WriteData, so for Excel exports it and CurrentFlushThreshold stay at
        /// their initial values.
        /// </summary>
        private long EstimatedBytesPerRow = 500; // initial estimate, refined after first batch
        private DateTime LastFlushTime = DateTime.MinValue;
        private int LastProgressValue;
        private DateTime LastProgressUpdateTime = DateTime.MinValue;
        private const int ProgressUpdateIntervalMs = 250;

        /// <summary>
        /// Forwards a progress value only when it has moved at least 5000 rows past the last
        /// forwarded value or 250 ms have passed. Example: last sent 10_000, now 12_000 after 100
        /// ms is skipped, but the same value after 300 ms is sent.
        /// </summary>
        private void UpdateProgressThrottled(int value)
        {
            var now = DateTime.UtcNow;

            if (value - LastProgressValue >= ProgressUpdateInterval ||
                (now - LastProgressUpdateTime).TotalMilliseconds >= ProgressUpdateIntervalMs)
            {
                LastProgressValue = value;
                LastProgressUpdateTime = now;
                ProgressBar.UpdateProgress(value);
            }
        }

        /// <summary>
        /// Runs on the database queue just before the row fetch, so a second export in the same
        /// window does not inherit the previous size estimate, and the two-second flush timer
        /// starts with the fetch.
        /// </summary>
        private void ResetAdaptiveStateForExport()
        {
            CurrentFlushThreshold = InitialFlushThreshold;
            EstimatedBytesPerRow = 500;
            LastFlushTime = DateTime.UtcNow;
            LastProgressValue = 0;
            LastProgressUpdateTime = DateTime.MinValue;
        }

        /// <summary>
        /// Resource references rather than fixed brushes, so the tab view follows theme changes.
        /// </summary>
        private void LoadTheme()
        {
            ExportTabView.SetResourceReference(BackgroundProperty, "AppWindowSurfaceBrush");
            ExportTabView.SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
        }

        /// <summary>
        /// InitializeComponent must run before FileNameControl, ColumnTextBox and ExportQueryTb are
        /// used below, and the progress window's components are initialized before its range and
        /// Cancel handler are set.
        /// </summary>
        public ExportFilterResultWindow(DatabaseService databaseSv, SQLItem item, string condition, string orderBy = "")
        {
            DatabaseSv = databaseSv;
            Item = item;
            Condition = condition;
            OrderBy = orderBy;
            ProgressBar = new ProgressBarWindow(databaseSv);
            InitializeComponent();
            FileNameControl.ConfigureForExport(
                ExportFileNameContext.ForTable(databaseSv, item.Name, item.Schema));
            ProgressBar.InitializeComponent();
            ProgressBar.ProgressBar.Minimum = 0;
            ProgressBar.Cancel += ProgressBarCancelHandler;
            ColumnTextBox.TextChanged += ColumnTextBoxChanged;
            // Shows the caller's condition and order in the query preview; the export itself later
            // builds its own fetch query with the selected field names.
            ExportQueryTb.Text = databaseSv.FetchRowQuery(item, null, -1, -1, orderBy, condition, false, AppDelegate.AppSetting.GetDefaultTableOrderByForExport()).Raw;
            SetItem();
            LoadSetting();
            LoadTheme();
        }

        /// <summary>
        /// Cancelling the Excel queue releases any thread blocked waiting for queue capacity or
        /// draining it.
        /// </summary>
        private void ProgressBarCancelHandler(object sender, EventArgs e) => ExcelQueue?.Cancel();

        /// <summary>
        /// The queue is cancelled first so blocked Excel waits return; a local copy is captured
        /// because FinishExport may null the field before the queued cleanup runs. Cleanup goes
        /// through WriteQueue so it runs after writes already queued instead of alongside them, and
        /// Abort is used only when the transfer was cancelled.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            IsClosed = true;
            ExcelQueue?.Cancel();
            var excelQueue = ExcelQueue;
            WriteQueue.Enqueue(() =>
            {
                excelQueue?.Dispose();
                if (ProgressBar.IsCancel)
                    ExcelWriter?.Abort();
                ExcelWriter?.Dispose();
                ExcelWriter = null;
                FileWrite?.Close();
                FileWrite = null;
            });
            ProgressBar.Close();
            base.OnClosed(e);
        }

        private void Cancel(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// SQL export options are enabled and shown only when the driver reports support for them;
        /// a missing database counts as unsupported and the caption is shown instead.
        /// </summary>
        public void SetItem()
        {
            this.ProgressBar.FileName.Content = Item.Name;
            DropTableCheckbox.IsEnabled = DatabaseSv.database?.SupportSQLExportOptions ?? false;
            IncludeStructureCheckbox.IsEnabled = DatabaseSv.database?.SupportSQLExportOptions ?? false;
            IncludeContentCheckbox.IsEnabled = DatabaseSv.database?.SupportSQLExportOptions ?? false;
            if (DatabaseSv.database?.SupportSQLExportOptions ?? false) {
                SQLExportOptionsGrid.Visibility = Visibility.Visible;
                SQLCaptionLabel.Visibility = Visibility.Collapsed;
            } else {
                SQLExportOptionsGrid.Visibility = Visibility.Collapsed;
                SQLCaptionLabel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Several stored flags are negative ("Not..."), so a checkbox is checked when its setting
        /// is false. An empty delimiter becomes ",", an empty decimal becomes ".", and the quote is
        /// normalized; Save persists these corrected values.
        /// </summary>
        private void LoadSetting()
        {
            var setting = AppDelegate.AppSetting;
            ConvertNullToEmpty.IsChecked = !setting.ExportTableCSVNotConvertNullToEmpty;
            ConvertLinebreakToSpace.IsChecked = setting.ExportTableCSVReplaceLineBreakWithSpace;
            IncludeHeaderButton.IsChecked = !setting.ExportTableCSVNotIncludeFieldName;
            if (string.IsNullOrEmpty(setting.ExportTableCSVTerminate))
                setting.ExportTableCSVTerminate = ",";
            CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, setting.ExportTableCSVTerminate);
            var normalizedQuote = CsvExportOptionHelper.NormalizeQuoteValue(setting.ExportTableCSVSwap);
            setting.ExportTableCSVSwap = normalizedQuote;
            CsvExportOptionHelper.SelectQuoteValue(SwapList, normalizedQuote);
            LineBreakList.SelectedIndex = setting.ExportTableCSVLineBreak;
            if (string.IsNullOrEmpty(setting.ExportTableCSVDecimal))
                setting.ExportTableCSVDecimal = ".";
            DecimalList.Text = setting.ExportTableCSVDecimal;
            DropTableCheckbox.IsChecked = setting.ExportTableSQLDropIfExist;
            IncludeStructureCheckbox.IsChecked = !setting.ExportTableSQLNotIncludeStructure;
            IncludeContentCheckbox.IsChecked = !setting.ExportTableSQLNotIncludeContent;
            CompressGzipCheckbox.IsChecked = setting.ExportTableSQLCompressGzip;
            setting.Save();
        }

        /// <summary>
        /// Inverse of LoadSetting, negating the same "Not..." flags; called once the export has
        /// been queued, or by the gzip path as its callback.
        /// </summary>
        private void SaveSetting()
        {
            AppDelegate.AppSetting.ExportTableSQLCompressGzip = CompressGzipCheckbox.IsChecked ?? false;
            AppDelegate.AppSetting.ExportTableCSVNotConvertNullToEmpty = !(ConvertNullToEmpty.IsChecked ?? false);
            AppDelegate.AppSetting.ExportTableCSVReplaceLineBreakWithSpace = ConvertLinebreakToSpace.IsChecked ?? false;
            AppDelegate.AppSetting.ExportTableCSVNotIncludeFieldName = !(IncludeHeaderButton.IsChecked ?? false);
            AppDelegate.AppSetting.ExportTableCSVSwap = GetSwapChar();
            AppDelegate.AppSetting.ExportTableCSVLineBreak = LineBreakList.SelectedIndex;
            AppDelegate.AppSetting.ExportTableCSVTerminate = GetDelimiterChar();
            AppDelegate.AppSetting.ExportTableCSVDecimal = DecimalList.Text;
            AppDelegate.AppSetting.ExportTableSQLDropIfExist = DropTableCheckbox.IsChecked ?? false;
            AppDelegate.AppSetting.ExportTableSQLNotIncludeStructure = !(IncludeStructureCheckbox.IsChecked ?? false);
            AppDelegate.AppSetting.ExportTableSQLNotIncludeContent = !(IncludeContentCheckbox.IsChecked ?? false);
            AppDelegate.AppSetting.Save();
        }

        private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Moves the window only on a left-button press, since DragMove requires the left
            // button to be down.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left &&
                e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void SelectDelimiter(object sender, EventArgs e)
        {
            // Choosing the custom entry asks for a value; cancelling or entering nothing falls
            // back to a comma so the list never stays on the custom placeholder.
            if (CsvExportOptionHelper.IsCustomDelimiterSelected(DelimiterList))
            {
                var wd = new SimpleInputWindow(Localizer.Localized("Delimiter"), "", "")
                {
                    Owner = this
                };
                if (wd.ShowInputDialog() && !string.IsNullOrEmpty(wd.ValueTextBox.Text))
                    CsvExportOptionHelper.SelectCustomDelimiterValue(DelimiterList, wd.ValueTextBox.Text);
                else
                    CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, ",");
            }
        }

        /// <summary>
        /// Async event handler. A SQL export with compression is handed off to ExportGzip, and
        /// every other export runs through the Prepare step followed by work queued on the database
        /// and write queues.
        /// </summary>
        private async void Export(object sender, RoutedEventArgs e)
        {
            if (ExportTabView.SelectedIndex == 2 && (CompressGzipCheckbox.IsChecked ?? false))
            {
                ExportGzip();
                return;
            }

            PostDataStatements.Clear();

            // MetaLoaded is set before the load is queued so a second click does not queue it
            // again; Redis items skip metadata entirely.
            if (DatabaseSv.database?.Driver() != SQLDriver.Redis && !Item.MetaLoaded) {
                Item.MetaLoaded = true;
                await DatabaseSv.Queue.Enqueue(() => {
                    DatabaseSv.LoadTableMetaData(Item);
                });
            }
            var Extension = "";
            var File = FileNameControl.GetSafeFileName(
                ExportFileNameContext.ForTable(DatabaseSv, Item.Name, Item.Schema));
            var filter = "";
            SelectedTab = ExportTabView.SelectedIndex;
            // Resolved before the save dialog so the Prepare steps and the row fetch share one
            // column list.
            Cols = await GetColumns();
            switch (SelectedTab)
            {
                case 0: // CSV
                    Extension = "csv";
                    filter = "CSV File (*.csv)|*.csv|All Files (*.*)|*.*";
                    break;

                case 1: // JSON
                    Extension = "json";
                    filter = "JSON File (*.json)|*.json|All Files (*.*)|*.*";
                    break;

                case 2: // SQL
                    Extension = "sql";
                    filter = "SQL File (*.sql)|*.sql|All Files (*.*)|*.*";
                    break;

                case 3: // Excel
                    Extension = "xlsx";
                    filter = "Excel File (*.xlsx)|*.xlsx|All Files (*.*)|*.*";
                    break;
            }

            var saveFile = new Microsoft.Win32.SaveFileDialog { Filter = filter, DefaultExt = Extension, FileName = File };
            var import = saveFile.ShowDialog();

            // ShowDialog returns null or false when the dialog is dismissed, and nothing has been
            // written at that point.
            if (import != true)
                return;
            FilePath = saveFile.FileName;
            // Stays false if no tab matched, which is reported as a write failure.
            bool prepareStatus = false;
            switch (SelectedTab)
            {
                case 0: prepareStatus = PrepareCSV(); break;
                case 1: prepareStatus = PrepareJSON(); break;
                case 2: prepareStatus = PrepareSQL(); break;
                case 3: prepareStatus = PrepareExcel(); break;
            }
            if (!prepareStatus) {
                ProgressBar.ReportError("Couldn't write file", "Error");
                return;
            }

            if (!await ProgressBar.BeginTransferAsync(this, true, FilePath, true, ""))
                return;
            DatabaseSv = ProgressBar.WorkingDatabase;
            // Excel writes through ExcelWriter created in PrepareExcel, so the text writer is
            // opened only for the other formats.
            if (SelectedTab != 3) {
                try {
                    FileWrite = new TransferTextWriter(FilePath, true, System.Text.Encoding.UTF8, 65536,
                        () => ProgressBar.IsCancel);
                } catch (Exception ex) {
                    AppDelegate.Logger("Export write file error: " + ex.Message);
                    ProgressBar.ReportError(ex.Message, "Error");
                    return;
                }
            }
            // Each SQL piece is queued on the database queue in order, and each one posts its text
            // to WriteQueue, so the header, drop, structure and content appear in the file in this
            // order.
            switch (SelectedTab)
            {
                case 0: // CSV
                case 1: // JSON
                case 3: // Excel
                    ExportContent();
                    break;

                case 2: // SQL
                    DatabaseSv.Queue.Enqueue(() => ExportSQLHeader());
                    if (DatabaseSv.database?.SupportSQLExportOptions ?? false) {
                        if (DropTable)
                            ExportDropTable();
                        if (IncludeStructure)
                            ExportStructure();
                    }
                    // Content is fetched when the driver has no SQL options or content is checked.
                    // Otherwise no fetch ever calls AppendData, so the post-data statements,
                    // footer and FinishExport are queued here instead.
                    if (!(DatabaseSv.database?.SupportSQLExportOptions ?? false) || IncludeContent) {
                        ExportContent();
                    }
                    else {
                        DatabaseSv.Queue.Enqueue(() => {
                            if (!ProgressBar.IsCancel && SelectedTab == 2) {
                                ExportPostDataStatements();
                                ExportSQLFooter();
                            }
                            WriteQueue.Enqueue(() => {
                                FinishExport();
                            });
                        });
                    }
                    break;
            }
            // Runs as soon as the work is queued, before the export finishes.
            SaveSetting();
        }

        /// <summary>
        /// Builds a single-table descriptor from the current checkboxes and passes it to
        /// SqlGzipExport.Run with SaveSetting as a callback; any exception, including one from
        /// GetColumns, is reported rather than thrown from the async void method.
        /// </summary>
        private async void ExportGzip()
        {
            try {
                var table = new SqlGzipExportTable(Item) {
                    Columns = await GetColumns(),
                    Condition = Condition,
                    OrderBy = OrderBy,
                    IsFilteredResult = true,
                    IncludeDrop = DropTableCheckbox.IsChecked ?? false,
                    IncludeStructure = IncludeStructureCheckbox.IsChecked ?? false,
                    IncludeData = IncludeContentCheckbox.IsChecked ?? false,
                };
                if (IsClosed)
                    return;
                SqlGzipExport.Run(this, DatabaseSv,
                    FileNameControl.GetSafeFileName(
                        ExportFileNameContext.ForTable(DatabaseSv, Item.Name, Item.Schema)),
                    export => export.ExportTables(new List<SqlGzipExportTable> { table }, false),
                    SaveSetting, true, "");
            } catch (Exception ex) {
                ProgressBar.ReportError(ex.Message, Localizer.Localized("Error"));
            }
        }

        /// <summary>
        /// The drop query is built on the database queue, then written through WriteQueue with its
        /// statements joined by "\n".
        /// </summary>
        private void ExportDropTable()
        {
            if (DatabaseSv.database == null)
                return;
            DatabaseSv.Queue.Enqueue(() => {
                var dropTableQueries = DatabaseSv.database.DeleteItemQuery(Item, true);
                WriteQueue.Enqueue(() => {
                    FileWrite?.Write(string.Join("\n", dropTableQueries));
                    FileWrite?.WriteLine();
                });
            });
        }

        /// <summary>
        /// The first statement is written straight away with a single trailing ";". For example,
        /// "CREATE TABLE t (...);; " trims to "CREATE TABLE t (...)" and is written as "CREATE
        /// TABLE t (...);\n\n". The remaining statements are kept in PostDataStatements for after
        /// the data.
        /// </summary>
        private void ExportStructure()
        {
            DatabaseSv.Queue.Enqueue(() => {
                List<string> queries = DatabaseSv.FetchItemCreationStatementsForExporting(Item, true, null);
                if (queries.Count > 0) {
                    string creation = queries[0].Trim().TrimEnd(';') + ";\n\n";
                    WriteQueue.Enqueue(() => FileWrite?.Write(creation));
                }
                PostDataStatements.AddRange(queries.Skip(1));
            });
        }

        /// <summary>
        /// Queues two database actions: a count that sets the progress range on the UI thread, then
        /// the streamed fetch. An empty count result ends only the first action, and the fetch
        /// still runs.
        /// </summary>
        private void ExportContent()
        {
            if (DatabaseSv.database == null)
                return;
            if (SelectedTab == 3)
                ProgressBar.UpdateStatus("Reading rows...");

            DatabaseSv.Queue.Enqueue(() => {
                var sql = DatabaseSv.database.CountRowsQuery(Item, false, Condition);
                var res = DatabaseSv.ExecuteQuery(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command));
                if (res == null || res.Rows.Count == 0)
                    return;

                // Pick first (and only) col in the only row as count
                var totalStr = res.Rows[0]?.Raw(0) ?? "0";
                // int.TryParse also fails for counts above int.MaxValue, so those fall back to a
                // maximum of 0 as well.
                if (int.TryParse(totalStr, out var _total)) {
                    Application.Current.Dispatcher.Invoke(() => {
                        ProgressBar.ProgressBar.Maximum = _total;
                        ProgressBar.Total = _total;
                    });
                } else {
                    AppDelegate.Logger($"Failed to parse row count: '{totalStr}'. Using default value 0.");
                    // Fallback: set to 0 if parsing fails
                    Application.Current.Dispatcher.Invoke(() => {
                        ProgressBar.ProgressBar.Maximum = 0;
                        ProgressBar.Total = 0;
                    });
                }
            });
            // Field names are taken from Cols here, so the fetch returns only the selected columns
            // in the order chosen.
            var fields = Cols.Select(o => o.Name).ToList();
            DatabaseSv.Queue.Enqueue(() => {
                // Reset adaptive state for this export run
                ResetAdaptiveStateForExport();
                var sql = DatabaseSv.FetchRowQuery(Item, fields, -1, -1, OrderBy, Condition, false,
                    AppDelegate.AppSetting.GetDefaultTableOrderByForExport());
                // AppendData receives the fetched chunks and treats a call with finished true as
                // the end of the result.
                DatabaseSv.ExecuteQuery(sql, AppendData);
            });
        }
        /// <summary>
        /// Buffers streamed chunks and decides when to flush them. On the final call it flushes the
        /// remainder, closes the JSON array, queues the SQL post-data statements and footer, then
        /// finishes. Otherwise it flushes when the buffer is large or stale, and blocks the reader
        /// when the writer falls behind. Rows are copied into a new list before each flush because
        /// BufferRows is cleared and reused while the queued write runs later.
        /// </summary>
        private void AppendData(bool finished, QueryResultInterface res)
        {
            // An error result is reported, but the call continues so finished is still handled and
            // FinishExport still runs.
            if (!ProgressBar.IsCancel && res?.Status == QueryStatus.Status_Error)
                ProgressBar.ReportError(res.Message, "Export failed");
            if (!ProgressBar.IsCancel && res != null)
                BufferRows.AddRange(res.Rows);
            if (finished) {
                if (!ProgressBar.IsCancel && BufferRows.Count > 0) {
                    List<RowInterface> Rows = new List<RowInterface>();
                    Rows.AddRange(BufferRows);
                    BufferRows.Clear();
                    if (SelectedTab == 3) {
                        QueueExcelRows(Rows);
                    } else {
                        WriteQueue.Enqueue(() => {
                            if (res != null)
                                WriteData(Rows, res.Columns);
                        });
                    }
                }
                // Closes the array opened by PrepareJSON, queued after the last batch so the
                // bracket is written last.
                if (SelectedTab == 1) {
                    WriteQueue.Enqueue(() => {
                        if (!ProgressBar.IsCancel)
                            FileWrite?.Write(Environment.NewLine + "]");
                    });
                }
                // These enqueue on WriteQueue, so they follow the final data batch already queued
                // above.
                if (!ProgressBar.IsCancel && SelectedTab == 2) {
                    ExportPostDataStatements();
                    ExportSQLFooter();
                }
                // Excel finishing drains ExcelQueue and blocks, so it runs on a pool thread
                // instead of the calling thread; text formats finish inside WriteQueue after every
                // queued write.
                if (SelectedTab == 3) {
                    Task.Run(new Action(FinishExport));
                } else {
                    WriteQueue.Enqueue(() => {
                        FinishExport();
                    });
                }
                return;
            }

            if (ProgressBar.IsCancel)
                return;

            var timeSinceLastFlush = (DateTime.UtcNow - LastFlushTime).TotalSeconds;
            bool sizeExceeded = BufferRows.Count >= CurrentFlushThreshold;
            bool timeExceeded = BufferRows.Count > 0 && timeSinceLastFlush > MaxWaitSeconds;

            // For Excel, QueueExcelRows waits for queue room itself; when no flush is due, the
            // reader still waits once the buffer passes twice the threshold (20_000 rows with the
            // initial 10_000).
            if (SelectedTab == 3) {
                if (sizeExceeded || timeExceeded) {
                    var Rows = new List<RowInterface>();
                    Rows.AddRange(BufferRows);
                    BufferRows.Clear();
                    QueueExcelRows(Rows);
                    return;
                }

                if (BufferRows.Count > CurrentFlushThreshold * 2)
                    WaitForExcelQueueCapacity();
                return;
            }

            // Text batches are handed over only while fewer than 8 writes are pending; otherwise
            // rows keep accumulating.
            if ((sizeExceeded || timeExceeded) && WriteQueue.Count < 8) {
                var Rows = new List<RowInterface>();
                Rows.AddRange(BufferRows);
                BufferRows.Clear();
                WriteQueue.Enqueue(() => {
                    if (res != null)
                        WriteData(Rows, SelectedTab == 3 ? Cols : res.Columns);
                });
                return;
            }
            // Backpressure: queue is full, reader blocks until the writer drains it
            if (BufferRows.Count > CurrentFlushThreshold * 2) {
                while (!ProgressBar.IsCancel && WriteQueue.Count > 2) {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Runs on WriteQueue. It first refines the per-row size estimate and the flush threshold,
        /// then formats the batch for the current format and writes it to FileWrite. Any failure
        /// logs, reports on the UI thread and sets IsCancel so later stages stop.
        /// </summary>
        private void WriteData(List<RowInterface> rows, List<ColumnInterface> columns)
        {
            if (ProgressBar.IsCancel)
                return;

            if (rows.Count > 0) {
                var batchBytes = DatabaseHelper.EstimateBytesPerRow(rows, columns, 20);
                // Exponential moving average (70% memory so old estimate dominates, 30% new)
                EstimatedBytesPerRow = (long)(EstimatedBytesPerRow * 0.7 + batchBytes * 0.3);
                var newThreshold = EstimatedBytesPerRow > 0
                    ? (int)(TargetBufferBytes / EstimatedBytesPerRow)
                    : InitialFlushThreshold;
                CurrentFlushThreshold = newThreshold < MinFlushThreshold
                    ? MinFlushThreshold
                    : newThreshold > MaxFlushThreshold ? MaxFlushThreshold : newThreshold;
                LastFlushTime = DateTime.UtcNow;
            }

            StringBuilder sBuilder = new StringBuilder();
            if (SelectedTab == 3) {
                QueueExcelRows(rows);
                return;
            }

            // Counted before formatting, so progress reflects rows handed to this batch.
            Count += rows.Count;
            switch (SelectedTab)
            {
                case 0: // CSV
                    foreach (RowInterface row in rows)
                    {
                        if (ProgressBar.IsCancel)
                            return;
                        string s = DatabaseHelper.GetCSVLine(row, columns, SwapChar, DelimiterChar, DecimalChar, IsConvertNullToEmpty, IsConvertLinebreakToSpace);
                        // The CSV header already ends with NewLineChar, so separators go only
                        // between rows. Two batches of a,b and c produce "a\nb" followed by "\nc".
                        if (FirstRow) {
                            FirstRow = false;
                            sBuilder.Append(s);
                        } else {
                            sBuilder.Append(NewLineChar);
                            sBuilder.Append(s);
                        }
                    }
                    break;

                case 1: // JSON
                    try {
                        foreach (RowInterface row in rows)
                        {
                            if (ProgressBar.IsCancel)
                                return;
                            var rowBuilder = DatabaseHelper.GetJSONLine(DatabaseSv, row, columns);
                            // Rows are joined with "," and a line break, between the "[" and
                            // newline from PrepareJSON and the closing "]" written at finish.
                            if (FirstRow) {
                                FirstRow = false;
                                sBuilder.Append(rowBuilder);
                            } else {
                                sBuilder.Append(',');
                                sBuilder.Append(Environment.NewLine);
                                sBuilder.Append(rowBuilder);
                            }
                        }
                    } catch (Exception ex) {
                        AppDelegate.Logger($"JSON export failed: {ex}");
                        Application.Current.Dispatcher.Invoke(() => {
                            ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
                        });
                        ProgressBar.IsCancel = true;
                        return;
                    }
                    break;

                case 2: // SQL
                    if (ProgressBar.IsCancel)
                        return;
                    try {
                        // FirstRow is cleared before the null check, and a line break separates
                        // batches only, never the first one.
                        bool wasFirstRow = FirstRow;
                        FirstRow = false;
                        if (FileWrite == null)
                            return;
                        if (!wasFirstRow)
                            FileWrite.Write(Environment.NewLine);
                        // Stream each row directly to disk without materializing the
                        // full SQL text set in memory first.
                        DatabaseHelper.WriteSQLLinesToWriter(FileWrite, DatabaseSv, Item, rows, columns);
                        ProgressBar.UpdateProgress(Count);
                    } catch (Exception ex) {
                        AppDelegate.Logger($"SQL export failed: {ex}");
                        Application.Current.Dispatcher.Invoke(() => {
                            ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
                        });
                        ProgressBar.IsCancel = true;
                        return;
                    }
                    break;
            }

            // CSV and JSON are written as one string per batch; SQL has already been streamed
            // above.
            if (SelectedTab != 2 && SelectedTab != 3) {
                try {
                    if (FileWrite == null)
                        return;
                    FileWrite.Write(sBuilder.ToString());
                    ProgressBar.UpdateProgress(Count);
                } catch (Exception ex) {
                    AppDelegate.Logger($"Export write failed: {ex}");
                    Application.Current.Dispatcher.Invoke(() => {
                        ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
                    });
                    ProgressBar.IsCancel = true;
                }
            }
        }

        /// <summary>
        /// Without column tokens it returns every cached column. Otherwise it returns matches in
        /// the typed order, so a name typed twice appears twice. If any typed name is unknown, it
        /// reports an error and returns an empty list. Example: columns [id, name] and tokens
        /// [name, x] give an empty list with an error about x.
        /// </summary>
        private async Task<List<ColumnInterface>> GetColumns()
        {
            if (Columns == null || Columns.Count == 0) {
                QueryResultInterface res = null;
                await DatabaseSv.Queue.Enqueue(() => {
                    var sql = DatabaseSv.FetchRowQuery(Item, 1);
                    res = DatabaseSv.ExecuteQuery(sql);
                });
                Columns = res?.Columns ?? new List<ColumnInterface>();
            }
            List<ColumnInterface> filterCols = new List<ColumnInterface>();
            List<string> colNames = ColumnTextBox.GetTokensIncludingText();
            if (colNames.Count == 0)
                return Columns;
            foreach (string colName in colNames)
                foreach (ColumnInterface col in Columns)
                    if (colName == col.Name) {
                        filterCols.Add(col);
                        break;
                    }

            var colNamesFromResult = Columns.Select(o => o.Name).ToList();
            foreach (string colName in colNames)
                if (!colNamesFromResult.Contains(colName)) {
                    ProgressBar.ReportError("Column " + colName + " does not exist in the result", "Error");
                    return new List<ColumnInterface>();
                }
            return filterCols;
        }

        /// <summary>
        /// Writes the opening bracket and a line break as the file's first content; its success is
        /// the prepare status.
        /// </summary>
        private bool PrepareJSON()
        {
            return SystemService.WriteFile("[" + Environment.NewLine, FilePath);
        }

        /// <summary>
        /// Snapshots the SQL checkboxes for the queued work and deletes any existing file at the
        /// path, returning the result of that deletion.
        /// </summary>
        private bool PrepareSQL()
        {
            DropTable = DropTableCheckbox.IsChecked ?? false;
            IncludeContent = IncludeContentCheckbox.IsChecked ?? false;
            IncludeStructure = IncludeStructureCheckbox.IsChecked ?? false;
            return SystemService.DelFile(FilePath);
        }

        /// <summary>
        /// Copies the CSV options into fields because WriteData later reads them on the write-queue
        /// thread. The existing file is deleted first, and the header is written only if requested.
        /// For names A and B with ";" and "\r\n", it writes each name passed through AddQuote,
        /// joined by ";" and ending in "\r\n".
        /// </summary>
        private bool PrepareCSV()
        {
            bool includeHeader = IncludeHeaderButton.IsChecked ?? false;
            SwapChar = GetSwapChar();
            NewLineChar = GettLineBreakChar();
            DelimiterChar = GetDelimiterChar();
            DecimalChar = DecimalList.Text;
            IsConvertNullToEmpty = ConvertNullToEmpty.IsChecked ?? false;
            IsConvertLinebreakToSpace = ConvertLinebreakToSpace.IsChecked ?? false;
            var writeHeaderStatus = SystemService.DelFile(FilePath);
            if (!writeHeaderStatus)
                return false;
            if (includeHeader) {
                var headerLines = Cols.Select(e => DatabaseUtils.AddQuote(e.Name, SwapChar)).ToList();
                writeHeaderStatus = SystemService.WriteFile(string.Join(DelimiterChar, headerLines) + NewLineChar, FilePath);
            }
            return writeHeaderStatus;
        }

        /// <summary>
        /// Checks the columns against the Excel writer's rules, replaces any earlier writer and
        /// queue, starts a new writer on FilePath, and resets the written-row count; any failure is
        /// logged and reported as a false result.
        /// </summary>
        private bool PrepareExcel()
        {
            if (!ExcelExportWriter.ValidateColumns(Cols, out var validationError)) {
                ProgressBar.ReportError(validationError, Localizer.Localized("Error"));
                return false;
            }

            try {
                if (ProgressBar.IsCancel)
                    ExcelWriter?.Abort();
                ExcelWriter?.Dispose();
                ExcelWriter = new ExcelExportWriter(FilePath, Cols, true);
                ExcelWriter.Start();
                ExcelQueue?.Dispose();
                ExcelQueue = new ExportWriteQueue(6);
                ExcelWrittenRows = 0;
                return true;
            } catch (Exception ex) {
                AppDelegate.Logger($"Excel export start failed: {ex}");
                ProgressBar.ReportError(ex.Message, Localizer.Localized("Error"));
                return false;
            }
        }


        /// <summary>
        /// For Excel, waits until every queued batch is written, rethrows any error the queue
        /// stored, and completes the workbook. The finally block releases the queue and writer in
        /// every outcome. It then closes the file, the progress window and this window on the UI
        /// thread, and reports completion only when nothing cancelled the run.
        /// </summary>
        private void FinishExport()
        {
            Exception exportError = null;
            if (SelectedTab == 3) {
                try {
                    if (!ProgressBar.IsCancel) {
                        ProgressBar.UpdateStatus("Writing Excel rows...");
                        ExcelQueue?.Drain(() => ProgressBar.IsCancel);
                    }
                    if (!ProgressBar.IsCancel)
                        if (ExcelQueue?.Error != null)
                            throw ExcelQueue.Error;
                    if (!ProgressBar.IsCancel)
                        ExcelWriter?.Complete(status => ProgressBar.UpdateStatus(status, true));
                } catch (Exception ex) {
                    exportError = ex;
                    AppDelegate.Logger($"Excel export complete failed: {ex}");
                    ProgressBar.IsCancel = true;
                } finally {
                    ExcelQueue?.Dispose();
                    ExcelQueue = null;
                    if (ProgressBar.IsCancel)
                        ExcelWriter?.Abort();
                    ExcelWriter?.Dispose();
                    ExcelWriter = null;
                }
            }

            // Invoke blocks until the UI work is done, so when this runs inside WriteQueue no
            // other queued write can run alongside the Close of FileWrite.
            Application.Current.Dispatcher.Invoke(() => {
                IsClosed = true;
                if (exportError != null) {
                    ProgressBar.ReportError("Export failed: " + exportError.Message, "Error");
                }
                FileWrite?.Close();
                ProgressBar.Close();
                // Closing raises OnClosed, which queues another cleanup; by then the writers are
                // null or closed, and the null-conditional calls skip them.
                Close();
                if (!ProgressBar.IsCancel)
                    ProgressBar.CompleteTransfer("");
            });
        }

        /// <summary>
        /// Shows the placeholder only while the column box is empty.
        /// </summary>
        private void ColumnTextBoxChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(ColumnTextBox.Text))
                ColumnPlaceholder.Visibility = Visibility.Visible;
            else
                ColumnPlaceholder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The header text is built on the database queue, and the write is ordered through
        /// WriteQueue like every other piece.
        /// </summary>
        private void ExportSQLHeader()
        {
            if (DatabaseSv.database == null)
                return;
            string query = DatabaseSv.database.DumpDatabaseHeader();
            WriteQueue.Enqueue(() => FileWrite?.Write(query));
        }

        /// <summary>
        /// Each statement's trailing semicolons are reduced to one and followed by a blank line,
        /// after two leading line breaks. For ["CREATE INDEX i ON t(c);", "ALTER X"], that gives a
        /// blank line, "CREATE INDEX i ON t(c);", a blank line, "ALTER X;" and a blank line.
        /// </summary>
        private void ExportPostDataStatements()
        {
            if (ProgressBar.IsCancel || PostDataStatements.Count == 0)
                return;

            string query = Environment.NewLine + Environment.NewLine +
                           string.Join("", (from statement in PostDataStatements select statement.Trim().TrimEnd(';') + ";" + Environment.NewLine + Environment.NewLine));
            WriteQueue.Enqueue(() => FileWrite?.Write(query));
        }

        /// <summary>
        /// Written through WriteQueue, so it follows the data and post-data statements already
        /// queued.
        /// </summary>
        private void ExportSQLFooter()
        {
            if (DatabaseSv.database == null)
                return;
            string query = DatabaseSv.database.DumpDatabaseFooter();
            WriteQueue.Enqueue(() => FileWrite?.Write(query));
        }

        /// <summary>
        /// Waits for queue room first, so batches waiting in memory stay within the queue's bound.
        /// The rows are copied so the queued action does not depend on the caller's list. Any
        /// failure cancels the export through HandleExcelExportError.
        /// </summary>
        private void QueueExcelRows(List<RowInterface> rows)
        {
            if (rows.Count == 0 || ProgressBar.IsCancel)
                return;

            try {
                WaitForExcelQueueCapacity();
                if (ProgressBar.IsCancel)
                    return;

                var rowsToWrite = rows.ToList();
                ExcelQueue?.Enqueue(() => {
                    if (ProgressBar.IsCancel)
                        return;
                    ProgressBar.UpdateStatus("Writing Excel rows...");
                    ExcelWriter?.WriteRows(rowsToWrite);
                    // Incremented on the queue's worker thread, the only place in this file that
                    // adds to it.
                    ExcelWrittenRows += rowsToWrite.Count;
                    ProgressBar.UpdateProgress(ExcelWrittenRows);
                });
            } catch (Exception ex) {
                HandleExcelExportError("Excel export failed", ex);
            }
        }

        /// <summary>
        /// Blocks until the Excel queue has room or the export is cancelled; with no queue it
        /// returns at once.
        /// </summary>
        private void WaitForExcelQueueCapacity()
        {
            try {
                ExcelQueue?.WaitForCapacity(() => ProgressBar.IsCancel);
            } catch (Exception ex) {
                HandleExcelExportError("Excel export failed", ex);
            }
        }

        /// <summary>
        /// Sets cancel and cancels the queue so every blocked wait returns, then shows the error on
        /// the UI thread.
        /// </summary>
        private void HandleExcelExportError(string message, Exception ex)
        {
            AppDelegate.Logger($"{message}: {ex}");
            ProgressBar.IsCancel = true;
            ExcelQueue?.Cancel();
            Application.Current.Dispatcher.Invoke(() => {
                ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
            });
        }

        private string GetSwapChar() =>
            CsvExportOptionHelper.GetSelectedQuoteValue(SwapList);

        /// <summary>
        /// Maps the escape text shown in the list to real characters: the item "\r\n" becomes
        /// carriage return plus line feed, and any unrecognized text falls back to "\n".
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

        private string GetDelimiterChar() =>
            CsvExportOptionHelper.GetSelectedDelimiterValue(DelimiterList);
    }
}
