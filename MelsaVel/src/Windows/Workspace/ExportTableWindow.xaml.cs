/*
 * Exports one database item to CSV, JSON, SQL or Excel (.xlsx), chosen by the tab index 0 to 3.
 * Export reads the options and asks for a path, then prepares the target: a CSV header, a JSON
 * opening bracket, a deleted SQL file or a started Excel writer. It then queues a row count and a
 * streaming row fetch on the database service's queue. Fetched batches reach AppendData, which
 * buffers them and hands copies to WriteQueue for text formats or to ExcelQueue for Excel.
 * FinishExport runs last to drain and complete the output and close both windows. The SQL tab with
 * gzip checked bypasses all of this and goes through SqlGzipExport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace.Control;
using TransferTextWriter = MelsaVel.Source.Service.TransferTextWriter;

namespace MelsaVel.Source.Windows.Workspace;

/// <summary>
/// Interaction logic for ExportTableWindow.xaml
/// </summary>
public partial class ExportTableWindow : Window
{
    /// <summary>
    /// Replaced by ProgressBar.WorkingDatabase once the transfer begins, so all work queued after
    /// that uses the service the progress window hands back.
    /// </summary>
    public DatabaseService DatabaseSv;
    public readonly SQLItem Item;
    /// <summary>
    /// Its IsCancel flag is polled by the row callback, WriteData, the Excel queue actions and the
    /// text writer. Any failure sets it to true so later batches are skipped.
    /// </summary>
    public readonly ProgressBarWindow ProgressBar;
    /// <summary>
    /// Every text-file write is enqueued here. The enqueue order is the order in which header,
    /// structure, rows, post-data statements and footer are meant to reach the file.
    /// </summary>
    private readonly Threading.SerialQueue WriteQueue = new Threading.SerialQueue();
    /// <summary>
    /// Filled by AppendData from each fetched batch. It is copied into a new list before being
    /// handed off, so it can be cleared and refilled while the copy is written.
    /// </summary>
    private readonly List<RowInterface> BufferRows = new List<RowInterface>();                 // used for buffering before writing to file

    /// <summary>
    /// These CSV settings are overwritten by PrepareCSV from the controls before any row is
    /// formatted; the initializers apply only until then.
    /// </summary>
    private bool IsConvertNullToEmpty;
    private bool IsConvertLinebreakToSpace;
    private string SwapChar = "\"";
    private string NewLineChar = "\n";
    private string DelimiterChar = ",";
    private string DecimalChar = ".";

    /// <summary>
    /// Set by PrepareSQL from the checkboxes at export time, so changing the checkboxes afterwards
    /// does not affect a running export.
    /// </summary>
    private bool DropTable;
    private bool IncludeStructure;
    private bool IncludeContent;
    /// <summary>
    /// Holds the creation statements after the first one returned for the item. They are written
    /// after the row data, and the list is cleared at the start of each Export.
    /// </summary>
    private readonly List<string> PostDataStatements = new List<string>();

    /// <summary>
    /// The tab index captured when Export starts: 0 CSV, 1 JSON, 2 SQL, 3 Excel. Queued work
    /// branches on this copy rather than on the live tab control.
    /// </summary>
    private int SelectedTab;

    private string FilePath = "";
    private StreamWriter FileWrite;
    private ExcelExportWriter ExcelWriter;
    private ExportWriteQueue ExcelQueue;

    /// <summary>
    /// Full column list of the item, fetched once by GetColumns with a one-row query when empty and
    /// reused afterwards.
    /// </summary>
    public List<ColumnInterface> Columns = new List<ColumnInterface>();
    /// <summary>
    /// The columns chosen for this export: either every column or the ones named in ColumnTextBox,
    /// in token order.
    /// </summary>
    private List<ColumnInterface> Cols = new List<ColumnInterface>();

    /// <summary>
    /// Running total of rows formatted by WriteData for text formats, used as the progress value.
    /// </summary>
    private int Count;
    /// <summary>
    /// Incremented only inside Excel queue actions, so it counts rows actually handed to the Excel
    /// writer.
    /// </summary>
    private int ExcelWrittenRows;

    /// <summary>
    /// Decides whether a separator goes before the next CSV or JSON row or SQL batch. The first one
    /// written gets none.
    /// </summary>
    private bool FirstRow = true;
    /// <summary>
    /// Set when the window closes. ExportGzip checks it after awaiting the column fetch, since the
    /// window may close in between.
    /// </summary>
    private bool IsClosed;

    // Buffer sizing: start with 10,000 rows, scale based on row size
    private int CurrentFlushThreshold = InitialFlushThreshold;
    /// <summary>
    /// Smoothed average of formatted bytes per row. WriteData updates it and derives
    /// CurrentFlushThreshold from it.
    /// </summary>
    private long EstimatedBytesPerRow = 500; // Initial estimate
    /// <summary>
    /// Reset when an export starts and updated by WriteData. AppendData flushes a non-empty buffer
    /// once more than MaxWaitSeconds have passed since this time.
    /// </summary>
    private DateTime LastFlushTime = DateTime.MinValue;
    /// <summary>
    /// The threshold is this divided by EstimatedBytesPerRow, clamped to the min and max below. For
    /// example, 500 bytes gives 40,000 rows, 50 bytes gives 400,000 clamped to 100,000, and 50,000
    /// bytes gives 400 raised to 1,000.
    /// </summary>
    private const int TargetBufferBytes = 20_000_000; // ~20MB target buffer before flush
    private const int MinFlushThreshold = 1_000;
    private const int MaxFlushThreshold = 100_000;
    private const int InitialFlushThreshold = 10_000;
    private const double MaxWaitSeconds = 2.0; // Max 2 seconds before flush

    // Throttle progress bar updates to reduce UI thread contention
    private int LastProgressValue;
    /// <summary>
    /// Starts at MinValue, so the first throttled call always passes the time test.
    /// </summary>
    private DateTime LastProgressUpdateTime = DateTime.MinValue;
    private const int ProgressUpdateInterval = 5000; // Update every 5000 rows minimum
    private const int ProgressUpdateIntervalMs = 250; // Or every 250ms minimum

    /// <summary>
    /// Throttled progress update to reduce UI thread contention during fast exports.
    /// Only updates if enough rows have been added or enough time has passed.
    /// </summary>
    /// <param name="value">New progress value</param>
    private void UpdateProgressThrottled(int value)
    {
        var now = DateTime.UtcNow;
        // Either test is enough. With LastProgressValue 10,000, a value of 14,999 within 250ms is
        // skipped, while 15,000 updates.
        bool rowThresholdMet = value - LastProgressValue >= ProgressUpdateInterval;
        bool timeThresholdMet = (now - LastProgressUpdateTime).TotalMilliseconds >= ProgressUpdateIntervalMs;

        if (rowThresholdMet || timeThresholdMet)
        {
            LastProgressValue = value;
            LastProgressUpdateTime = now;
            ProgressBar.UpdateProgress(value);
        }
    }

    /// <summary>
    /// Reset buffering and throttling state at the start of each export.
    /// </summary>
    private void ResetAdaptiveStateForExport()
    {
        // LastFlushTime is set to now rather than MinValue, so the time-based flush counts from
        // the start of the fetch instead of firing on the first batch.
        CurrentFlushThreshold = InitialFlushThreshold;
        EstimatedBytesPerRow = 500;
        LastFlushTime = DateTime.UtcNow;
        LastProgressValue = 0;
        LastProgressUpdateTime = DateTime.MinValue;
    }

    public ExportTableWindow(SQLItem item, DatabaseService databaseSv)
    {
        Item = item;
        DatabaseSv = databaseSv;
        // The progress window is built before InitializeComponent of this window and initialized
        // right after it, then wired to the cancel handler.
        ProgressBar = new ProgressBarWindow(databaseSv);

        InitializeComponent();
        FileNameControl.ConfigureForExport(ExportFileNameContext.ForTable(databaseSv, item.Name, item.Schema));
        ProgressBar.InitializeComponent();
        ProgressBar.ProgressBar.Minimum = 0;
        ProgressBar.Cancel += ProgressBarCancelHandler;

        ColumnTextBox.TextChanged += ColumnTextBoxChanged;

        // LoadSetting runs before SetItem; SetItem only adjusts enablement and visibility, not
        // checked state.
        LoadSetting();
        LoadTheme();

        SetItem(item);
    }

    /// <summary>
    /// Cancelling ExcelQueue lets a blocked Drain or WaitForCapacity in the Excel path return.
    /// </summary>
    private void ProgressBarCancelHandler(object sender, EventArgs e)
    {
        // Cancel ExcelQueue when user clicks Cancel button to abort the long-running write operation
        ExcelQueue?.Cancel();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The queue is cancelled immediately, but disposal is queued on WriteQueue so it follows
        // any text writes already pending.
        IsClosed = true;
        ExcelQueue?.Cancel();
        // The local copy pins the queue instance present at close time, so the queued action
        // disposes that one even if the field changes later.
        var queue = ExcelQueue;
        WriteQueue.Enqueue(() =>
        {
            queue?.Dispose();
            if (ProgressBar.IsCancel)
            {
                // A cancelled Excel export is aborted before disposal; a finished one is only
                // disposed.
                ExcelWriter?.Abort();
            }

            ExcelWriter?.Dispose();
            ExcelWriter = null;
            FileWrite?.Close();
            FileWrite = null;
        });
        ProgressBar.Close();
        base.OnClosed(e);
    }

    #region Common View

    private void Cancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    #endregion

    #region Export

    public void SetItem(SQLItem item)
    {
        Title = string.Format(Localizer.Localized("Export_table_name"), item.Name);
        ProgressBar.FileName.Content = item.Name;

        // SQL options apply only when the driver reports SupportSQLExportOptions; a null database
        // counts as unsupported and shows the caption label instead.
        DropTableCheckbox.IsEnabled = DatabaseSv.database?.SupportSQLExportOptions ?? false;
        IncludeStructureCheckbox.IsEnabled = DatabaseSv.database?.SupportSQLExportOptions ?? false;
        IncludeContentCheckbox.IsEnabled = DatabaseSv.database?.SupportSQLExportOptions ?? false;

        if (DatabaseSv.database?.SupportSQLExportOptions ?? false)
        {
            SQLExportOptionsGrid.Visibility = Visibility.Visible;
            SQLCaptionLabel.Visibility = Visibility.Collapsed;
        }
        else
        {
            SQLExportOptionsGrid.Visibility = Visibility.Collapsed;
            SQLCaptionLabel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Several settings are stored as negated flags (for example NotConvertNullToEmpty), so the
    /// checkboxes show the inverse. A blank delimiter or decimal becomes "," or ".", the quote
    /// value is normalized, and Save persists these corrections.
    /// </summary>
    private void LoadSetting()
    {
        var m = AppDelegate.AppSetting;
        ConvertNullToEmpty.IsChecked = !m.ExportTableCSVNotConvertNullToEmpty;
        ConvertLinebreakToSpace.IsChecked = m.ExportTableCSVReplaceLineBreakWithSpace;
        IncludeHeaderButton.IsChecked = !m.ExportTableCSVNotIncludeFieldName;

        if (string.IsNullOrEmpty(m.ExportTableCSVTerminate))
            m.ExportTableCSVTerminate = ",";

        CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, m.ExportTableCSVTerminate);

        var selectedQuote = CsvExportOptionHelper.NormalizeQuoteValue(m.ExportTableCSVSwap);
        m.ExportTableCSVSwap = selectedQuote;
        CsvExportOptionHelper.SelectQuoteValue(SwapList, selectedQuote);
        LineBreakList.SelectedIndex = m.ExportTableCSVLineBreak;

        if (string.IsNullOrEmpty(m.ExportTableCSVDecimal))
            m.ExportTableCSVDecimal = ".";

        DecimalList.Text = m.ExportTableCSVDecimal;

        DropTableCheckbox.IsChecked = m.ExportTableSQLDropIfExist;
        IncludeStructureCheckbox.IsChecked = !m.ExportTableSQLNotIncludeStructure;
        IncludeContentCheckbox.IsChecked = !m.ExportTableSQLNotIncludeContent;
        CompressGzipCheckbox.IsChecked = m.ExportTableSQLCompressGzip;

        m.Save();
    }

    /// <summary>
    /// Writes back the same settings LoadSetting reads, with the same inversions, so the next
    /// window opens with these choices.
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

        AppDelegate.AppSetting.ExportTableSQLDropIfExist = DropTableCheckbox.IsChecked.GetValueOrDefault();
        AppDelegate.AppSetting.ExportTableSQLNotIncludeStructure = !IncludeStructureCheckbox.IsChecked.GetValueOrDefault();
        AppDelegate.AppSetting.ExportTableSQLNotIncludeContent = !IncludeContentCheckbox.IsChecked.GetValueOrDefault();

        AppDelegate.AppSetting.Save();
    }

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void SelectDelimiter(object sender, EventArgs e)
    {
        // Choosing the custom entry prompts for a value. An empty value or a cancelled dialog
        // reselects the comma.
        if (CsvExportOptionHelper.IsCustomDelimiterSelected(DelimiterList))
        {
            SimpleInputWindow window = new SimpleInputWindow(Localizer.Localized("Delimiter"), "", "");
            window.Owner = this;
            if (window.ShowInputDialog())
            {
                string value = window.ValueTextBox.Text;
                if (value != null && !string.IsNullOrEmpty(value))
                {
                    CsvExportOptionHelper.SelectCustomDelimiterValue(DelimiterList, value);
                    return;
                }
            }
            CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, ",");
        }
    }

    private async void Export(object sender, RoutedEventArgs e)
    {
        // The SQL tab with gzip checked goes entirely through ExportGzip, skipping the dialog and
        // writers below.
        if (ExportTabView.SelectedIndex == 2 && CompressGzipCheckbox.IsChecked.GetValueOrDefault())
        {
            ExportGzip();
            return;
        }

        PostDataStatements.Clear();

        // MetaLoaded is set before the load is awaited, so a later Export call skips the load even
        // if this one is still running. Redis items never load metadata here.
        if (DatabaseSv.database?.Driver() != SQLDriver.Redis && !Item.MetaLoaded)
        {
            Item.MetaLoaded = true;
            await DatabaseSv.Queue.Enqueue(() =>
            {
                DatabaseSv.LoadTableMetaData(Item);
            });
        }

        string Extension = "";
        string File = FileNameControl.GetSafeFileName(ExportFileNameContext.ForTable(DatabaseSv, Item.Name, Item.Schema));
        string filter = "";
        SelectedTab = ExportTabView.SelectedIndex;

        Cols = await GetColumns();
        // An empty list while tokens are present means GetColumns already reported an unknown
        // column, so the export stops. With no tokens, all columns are used.
        if (Cols.Count == 0 && ColumnTextBox.GetTokensIncludingText().Count > 0)
            return;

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

        SaveFileDialog dialog = new SaveFileDialog
        {
            Filter = filter,
            DefaultExt = Extension,
            FileName = File
        };

        // ShowDialog returns a nullable bool; only an explicit true proceeds.
        var saveDialogResult = dialog.ShowDialog();
        if (saveDialogResult == true)
        {
            FilePath = dialog.FileName;
            bool writePrepared = false;
            // Each Prepare step captures its options from the controls and initializes the target
            // before any rows exist.
            switch (SelectedTab)
            {
                case 0:
                    writePrepared = PrepareCSV();
                    break;
                case 1:
                    writePrepared = PrepareJSON();
                    break;
                case 2:
                    writePrepared = PrepareSQL();
                    break;
                case 3:
                    writePrepared = PrepareExcel();
                    break;
            }

            if (!writePrepared)
            {
                ProgressBar.ReportError(Localizer.Localized("Couldnt_write_file"), Localizer.Localized("Error"));
                return;
            }

            // A false result from the progress window ends the export before any row is read.
            if (!await ProgressBar.BeginTransferAsync(this, true, FilePath))
                return;

            DatabaseSv = ProgressBar.WorkingDatabase;

            // Excel writes through ExcelWriter, so only the text formats open FileWrite. The
            // writer's callback lets it observe cancellation.
            if (SelectedTab != 3)
            {
                try
                {
                    FileWrite = new TransferTextWriter(FilePath, true, System.Text.Encoding.UTF8, 65536, () => ProgressBar.IsCancel);
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger("Export write file error: " + ex.Message);
                    ProgressBar.ReportError(ex.Message, Localizer.Localized("Error"));
                    return;
                }
            }

            // For SQL, the header, drop, structure and content work is queued on DatabaseSv.Queue
            // in that order. Each step enqueues its writes, so the file follows the same order,
            // with post-data statements and the footer last.
            switch (SelectedTab)
            {
                case 0:
                case 1:
                case 3:
                    ExportContent();
                    break;
                case 2:
                    DatabaseSv.Queue.Enqueue(() =>
                    {
                        ExportSQLHeader();
                    });

                    if ((DatabaseSv.database?.SupportSQLExportOptions ?? false))
                    {
                        // DROP statements are emitted only for table, view and materializedview
                        // items, and only when the option is checked.
                        if (new List<string> { "table", "view", "materializedview" }.Contains(Item.Type) && DropTable)
                        {
                            ExportDropTable();
                        }

                        if (IncludeStructure)
                        {
                            ExportStructure();
                        }
                    }

                    // Content is exported when the driver has no SQL options or content is
                    // included. Otherwise the post-data statements, footer and FinishExport are
                    // queued directly, so the file is still completed and the windows still close.
                    if ((DatabaseSv.database?.SupportSQLExportOptions is not true) || IncludeContent)
                        ExportContent();
                    else
                    {
                        DatabaseSv.Queue.Enqueue(() =>
                        {
                            if (!ProgressBar.IsCancel && SelectedTab == 2)
                            {
                                ExportPostDataStatements();
                                ExportSQLFooter();
                            }

                            WriteQueue.Enqueue(() => FinishExport());
                        });
                    }
                    break;
            }

            // Settings are saved once the export work is queued, not when it finishes.
            SaveSetting();
        }
    }

    private async void ExportGzip()
    {
        try
        {
            // The table descriptor takes the live checkbox values, because PrepareSQL is never
            // called on this path.
            var table = new SqlGzipExportTable(Item)
            {
                Columns = await GetColumns(),
                IncludeDrop = DropTableCheckbox.IsChecked.GetValueOrDefault(),
                IncludeStructure = IncludeStructureCheckbox.IsChecked.GetValueOrDefault(),
                IncludeData = IncludeContentCheckbox.IsChecked.GetValueOrDefault()
            };

            if (IsClosed)
                return;
            // Same rule as Export: an empty column list with tokens present means an unknown
            // column was already reported.
            if (table.Columns.Count == 0 && ColumnTextBox.GetTokensIncludingText().Count > 0)
                return;

            // The callback exports just this one table. SaveSetting is passed along for
            // SqlGzipExport to call.
            SqlGzipExport.Run(
                this,
                DatabaseSv,
                FileNameControl.GetSafeFileName(ExportFileNameContext.ForTable(DatabaseSv, Item.Name, Item.Schema)),
                export => export.ExportTables([table], false),
                SaveSetting);
        }
        catch (Exception e)
        {
            ProgressBar.ReportError(e.Message, Localizer.Localized("Error"));
        }
    }

    private void ExportDropTable()
    {
        if (DatabaseSv.database == null)
            return;

        DatabaseSv.Queue.Enqueue(() =>
        {
            // Runs on the database queue. The drop statements are joined with newlines and
            // followed by a line break before the creation statement.
            var dropTableQueries = DatabaseSv.database.DeleteItemQuery(Item, ifExist: true);
            WriteQueue.Enqueue(() =>
            {
                FileWrite?.Write(String.Join("\n", dropTableQueries));
                FileWrite?.WriteLine();
            });
        });
    }

    private void ExportStructure()
    {
        DatabaseSv.Queue.Enqueue(() =>
        {
            var creationStatements = DatabaseSv.FetchItemCreationStatementsForExporting(Item);
            if (creationStatements.Count > 0)
            {
                // Only the first creation statement goes before the data, normalized to one
                // trailing semicolon and a blank line. For example, "CREATE TABLE t (a int);; "
                // becomes "CREATE TABLE t (a int);\n\n".
                var creation = $"{creationStatements[0].Trim().TrimEnd(';')};\n\n";

                WriteQueue.Enqueue(() => FileWrite?.Write(creation));
            }
            // This runs on the database queue before the content fetch queued later, so the list
            // is filled by the time AppendData calls ExportPostDataStatements.
            PostDataStatements.AddRange(creationStatements.Skip(1));
        });
    }

    private void ExportContent()
    {
        if (DatabaseSv.database == null)
            return;

        if (SelectedTab == 3)
        {
            ProgressBar.UpdateStatus("Reading rows...");
        }

        DatabaseSv.Queue.Enqueue(() =>
        {
            int total;
            // The count sets only the progress maximum. An empty result exits this action, but the
            // row fetch queued below still runs.
            var query = DatabaseSv.database.CountRowsQuery(Item, false, "");
            var res = DatabaseSv.ExecuteQuery(new QueryParams(query));
            if (res == null || res.Rows.Count == 0)
                return;

            var totalRaw = res.Rows[0]?.Raw(0) ?? "0";
            // A count that does not parse as int is logged and treated as 0 for the progress bar.
            if (int.TryParse(totalRaw, out total))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressBar.ProgressBar.Maximum = total;
                    ProgressBar.Total = total;
                });
            }
            else
            {
                AppDelegate.Logger($"Failed to parse row count: '{totalRaw}'. Using default value 0.");
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressBar.ProgressBar.Maximum = 0;
                    ProgressBar.Total = 0;
                });
            }
        });

        // Names are taken from Cols on the calling thread, before the queued fetch runs.
        var fields = Cols.Select(o => o.Name).ToList();
        DatabaseSv.Queue.Enqueue(() =>
        {
            // Reset buffering and throttling state for new export
            ResetAdaptiveStateForExport();

            var itemParams = DatabaseSv.FetchRowQuery(Item, fields, -1, -1, "", "", false, AppDelegate.AppSetting.GetDefaultTableOrderByForExport());
            // Non-table items on the SQL tab fetch no rows. AppendData gets a finished empty
            // result instead, so post-data statements, the footer and FinishExport still run.
            if (Item.Type == "table" || SelectedTab != 2)
                DatabaseSv.ExecuteQuery(itemParams, AppendData);
            else
                AppendData(finished: true, new EmptyQueryResult { Status = 0, Message = "EMPTY" });
        });
    }

    /// <summary>
    /// Called for each fetched batch with finished false, then once with finished true. An error
    /// result is reported, but its rows and the finishing steps are still processed.
    /// </summary>
    private void AppendData(bool finished, QueryResultInterface res)
    {
        if (!ProgressBar.IsCancel && res?.Status == QueryStatus.Error)
        {
            ProgressBar.ReportError(res.Message, "Export failed");
        }

        if (!ProgressBar.IsCancel && res != null)
        {
            BufferRows.AddRange(res.Rows);
        }

        if (finished)
        {
            // The final call flushes whatever is left in the buffer, however small.
            if (!ProgressBar.IsCancel && BufferRows.Count > 0)
            {
                List<RowInterface> Rows = new List<RowInterface>();
                Rows.AddRange(BufferRows);
                BufferRows.Clear();
                if (SelectedTab == 3)
                {
                    QueueExcelRows(Rows);
                }
                else
                {
                    WriteQueue.Enqueue(() =>
                    {
                        if (res != null)
                            WriteData(Rows, res.Columns);
                    });
                }
            }

            // The closing bracket is queued after the last data write. With the "[" from
            // PrepareJSON and the separators in WriteData, this forms a JSON array.
            if (SelectedTab == 1)
            {
                WriteQueue.Enqueue(() =>
                {
                    if (!ProgressBar.IsCancel)
                        FileWrite?.Write(Environment.NewLine + "]");
                });
            }

            if (!ProgressBar.IsCancel && (SelectedTab == 2))
            {
                ExportPostDataStatements();
                ExportSQLFooter();
            }

            // Text formats finish on WriteQueue, after every queued write. Excel runs FinishExport
            // on a worker task because it blocks while draining the Excel queue.
            if (SelectedTab != 3)
            {
                WriteQueue.Enqueue(() => FinishExport());
                return;
            }
            _ = Task.Run(FinishExport);
            return;
        }
        else
        {
            if (ProgressBar.IsCancel)
                return;

            // A batch is flushed when the buffer reaches the threshold, or when it is non-empty
            // and more than 2 seconds have passed. For example, with the threshold at 10,000,
            // 10,000 rows flush, and 300 rows flush after 2.5 seconds.
            var secondsSinceLastFlush = (DateTime.UtcNow - LastFlushTime).TotalSeconds;
            bool shouldFlush = BufferRows.Count >= CurrentFlushThreshold;
            bool shouldFlushByTime = BufferRows.Count > 0 && secondsSinceLastFlush > MaxWaitSeconds;

            if (SelectedTab == 3)
            {
                // Excel flushes without checking WriteQueue. Instead QueueExcelRows blocks on
                // ExcelQueue capacity, which slows the reader.
                if (shouldFlush || shouldFlushByTime)
                {
                    List<RowInterface> Rows = new List<RowInterface>();
                    Rows.AddRange(BufferRows);
                    BufferRows.Clear();
                    QueueExcelRows(Rows);
                }
                else if (BufferRows.Count > CurrentFlushThreshold * 2)
                {
                    WaitForExcelQueueCapacity();
                }
            }
            // Flush when we reach the current threshold or after 2 seconds max
            else if ((shouldFlush || shouldFlushByTime) && WriteQueue.Count < 3)
            {
                List<RowInterface> Rows = new List<RowInterface>();
                Rows.AddRange(BufferRows);
                BufferRows.Clear();
                WriteQueue.Enqueue(() =>
                {
                    if (res != null)
                        WriteData(Rows, SelectedTab == 3 ? Cols : res.Columns);
                });
            }
            // Backpressure: if buffer is way over target, wait for queue to drain
            else if (BufferRows.Count > CurrentFlushThreshold * 2 && SelectedTab != 3)
            {
                // Past twice the threshold, this callback sleeps in 25ms steps until 6 or fewer
                // writes remain, which pauses reading until the writer catches up.
                while (!ProgressBar.IsCancel && WriteQueue.Count > 6)
                {
                    Thread.Sleep(25);
                }
            }
        }
    }

    /// <summary>
    /// Runs on WriteQueue for CSV, JSON and SQL batches, and it also retunes the flush threshold
    /// that AppendData uses.
    /// </summary>
    private void WriteData(List<RowInterface> rows, List<ColumnInterface> columns)
    {
        if (ProgressBar.IsCancel)
            return;

        // Adaptive buffer sizing: estimate row size from this batch and scale the buffer threshold
        if (rows.Count > 0)
        {
            // Estimate bytes per row from recent batch
            long bytesPerRowEstimate = DatabaseHelper.EstimateBytesPerRow(rows, columns, sampleSize: 20);
            // Smooth estimate with exponential moving average (70% old, 30% new)
            EstimatedBytesPerRow = (long)(EstimatedBytesPerRow * 0.7 + bytesPerRowEstimate * 0.3);

            // Adjust flush threshold: target 20MB buffer
            int newThreshold = EstimatedBytesPerRow > 0 ? (int)(TargetBufferBytes / EstimatedBytesPerRow) : InitialFlushThreshold;
            // Worked example: the estimate is 500 and a batch averages 1,000 bytes, so the new
            // estimate is 500*0.7+1,000*0.3 = 650 and the threshold is 20,000,000/650 = 30,769
            // rows.
            CurrentFlushThreshold = newThreshold < MinFlushThreshold ? MinFlushThreshold : newThreshold > MaxFlushThreshold ? MaxFlushThreshold : newThreshold;
            // The flush time is reset when a batch is written, not when it was buffered.
            LastFlushTime = DateTime.UtcNow;
        }

        StringBuilder Content = new StringBuilder();

        if (SelectedTab == 3)
        {
            QueueExcelRows(rows);
            return;
        }

        // Count is raised before formatting, so the progress value already includes this batch.
        Count += rows.Count;

        switch (SelectedTab)
        {
            case 0:
                foreach (RowInterface row in rows)
                {
                    if (ProgressBar.IsCancel)
                        return;

                    string rowContent = DatabaseHelper.GetCSVLine(row, columns, SwapChar, DelimiterChar, DecimalChar, IsConvertNullToEmpty, IsConvertLinebreakToSpace, false);
                    // The line break goes before every row except the first, so the file does not
                    // end with one. The CSV header already ends with a line break, so the first
                    // data row follows it directly.
                    if (FirstRow)
                    {
                        FirstRow = false;
                        Content.Append(rowContent);
                    }
                    else
                    {
                        Content.Append(NewLineChar);
                        Content.Append(rowContent);
                    }
                }
                break;
            case 1:
                try
                {
                    foreach (RowInterface row in rows)
                    {
                        if (ProgressBar.IsCancel)
                            return;

                        string rowContent = DatabaseHelper.GetJSONLine(DatabaseSv, row, columns, false);
                        if (FirstRow)
                        {
                            FirstRow = false;
                            Content.Append(rowContent);
                        }
                        else
                        {
                            // Rows are joined with a comma and a line break. No trailing comma
                            // follows the last row.
                            Content.Append(',');
                            Content.Append(Environment.NewLine);
                            Content.Append(rowContent);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger($"JSON export failed: {ex}");
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
                    });
                    ProgressBar.IsCancel = true;
                    return;
                }
                break;
            case 2:
                if (ProgressBar.IsCancel)
                    return;

                try
                {
                    // A SQL batch is written straight to the file, with one line break between
                    // consecutive batches.
                    var wasFirst = FirstRow;
                    FirstRow = false;
                    if (FileWrite == null)
                        return;
                    if (!wasFirst)
                        FileWrite.Write(Environment.NewLine);
                    DatabaseHelper.WriteSQLLinesToWriter(FileWrite, DatabaseSv, Item, rows, columns);
                    ProgressBar.UpdateProgress(Count);
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger($"SQL export failed: {ex}");
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
                    });
                    ProgressBar.IsCancel = true;
                }
                break;
        }

        if (SelectedTab != 2 && SelectedTab != 3)
        {
            try
            {
                if (FileWrite == null)
                    return;
                // The whole CSV or JSON batch is written in one call. On a failure, IsCancel is
                // set, which stops the remaining batches and skips the closing steps.
                FileWrite.Write(Content.ToString());
                ProgressBar.UpdateProgress(Count);
            }
            catch (Exception ex)
            {
                AppDelegate.Logger($"Export write failed: {ex}");
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
                });
                ProgressBar.IsCancel = true;
            }
        }
    }

    private async Task<List<ColumnInterface>> GetColumns()
    {
        // The column list is fetched only once, from a one-row query whose result columns are then
        // reused.
        if (Columns == null || Columns.Count == 0)
        {
            QueryResultInterface res = null;
            await DatabaseSv.Queue.Enqueue(() =>
            {
                var query = DatabaseSv.FetchRowQuery(Item, 1);
                res = DatabaseSv.ExecuteQuery(query);
            });
            Columns = res?.Columns ?? new List<ColumnInterface> { };
        }

        List<ColumnInterface> ColumnsToExport = new List<ColumnInterface> { };
        List<string> tokens = ColumnTextBox.GetTokensIncludingText();
        if (tokens.Count == 0)
        {
            return Columns;
        }

        // Matching is exact and case-sensitive, and the result follows token order. For example,
        // tokens "name","id" return name then id, and a repeated token adds its column twice.
        foreach (string token in tokens)
        {
            foreach (ColumnInterface column in Columns)
            {
                if (token == column.Name)
                {
                    ColumnsToExport.Add(column);
                    break;
                }
            }
        }

        List<string> columnNames = Columns.Select(e => e.Name).ToList();
        foreach (string token in tokens)
        {
            // Any token that is not a column name is reported, and the whole selection becomes an
            // empty list.
            if (!columnNames.Contains(token))
            {
                ProgressBar.ReportError(string.Format(Localizer.Localized("Column_name_does_not_exist_in_result"), token), Localizer.Localized("Error"));
                return new List<ColumnInterface> { };
            }
        }

        return ColumnsToExport;
    }

    private bool PrepareJSON()
    {
        return SystemService.WriteFile("[" + Environment.NewLine, FilePath);
    }

    private bool PrepareSQL()
    {
        // The checkbox values are captured for the queued SQL steps. Any existing file is deleted,
        // and the result of that deletion decides success.
        DropTable = DropTableCheckbox.IsChecked.GetValueOrDefault();
        IncludeContent = IncludeContentCheckbox.IsChecked.GetValueOrDefault();
        IncludeStructure = IncludeStructureCheckbox.IsChecked.GetValueOrDefault();

        return SystemService.DelFile(FilePath);
    }

    private bool PrepareCSV()
    {
        bool IncludeHeader = IncludeHeaderButton.IsChecked.GetValueOrDefault();

        SwapChar = GetSwapChar();
        NewLineChar = GettLineBreakChar();
        DelimiterChar = GetDelimiterChar();
        DecimalChar = DecimalList.Text;

        IsConvertNullToEmpty = ConvertNullToEmpty.IsChecked.GetValueOrDefault();
        IsConvertLinebreakToSpace = ConvertLinebreakToSpace.IsChecked.GetValueOrDefault();

        // An existing file is deleted first; failing that, nothing else is written.
        bool IsSuccess = SystemService.DelFile(FilePath);
        if (IsSuccess == false)
        {
            return false;
        }

        if (IncludeHeader)
        {
            // Each column name is wrapped with the chosen quote, the names are joined by the
            // delimiter, and a line break is added at the end.
            var columnHeader = Cols.Select(e => DatabaseUtils.AddQuote(e.Name, SwapChar));
            IsSuccess = SystemService.WriteFile(string.Join(DelimiterChar, columnHeader) + NewLineChar, FilePath);
        }

        return IsSuccess;
    }

    private bool PrepareExcel()
    {
        // The column check runs before anything is created, so a rejected column set leaves no
        // writer or queue behind.
        if (!ExcelExportWriter.ValidateColumns(Cols, out string columnError))
        {
            ProgressBar.ReportError(columnError, Localizer.Localized("Error"));
            return false;
        }

        try
        {
            // A writer left from an earlier run is aborted if cancelled, then disposed before the
            // new one starts. The row counter is reset.
            if (ProgressBar.IsCancel)
                ExcelWriter?.Abort();
            ExcelWriter?.Dispose();
            ExcelWriter = new ExcelExportWriter(FilePath, Cols, true);
            ExcelWriter.Start();
            ExcelQueue?.Dispose();
            ExcelQueue = new ExportWriteQueue(6);
            ExcelWrittenRows = 0;
            return true;
        }
        catch (Exception ex)
        {
            AppDelegate.Logger($"Excel export start failed: {ex}");
            ProgressBar.ReportError(ex.Message, Localizer.Localized("Error"));
            return false;
        }
    }

    private void FinishExport()
    {
        Exception exportError = null;
        // For Excel, queued row writes are drained, any error stored by the queue is rethrown, and
        // the workbook is completed. Any failure sets IsCancel, so the finally block aborts the
        // writer instead of keeping a partial file.
        if (SelectedTab == 3)
        {
            try
            {
                if (!ProgressBar.IsCancel)
                {
                    ProgressBar.UpdateStatus("Writing Excel rows...");
                    ExcelQueue?.Drain(() => ProgressBar.IsCancel);
                }
                if (!ProgressBar.IsCancel)
                {
                    if (ExcelQueue?.Error != null)
                        throw ExcelQueue.Error;
                }
                if (!ProgressBar.IsCancel)
                    ExcelWriter?.Complete(status => ProgressBar.UpdateStatus(status, true));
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
                if (ProgressBar.IsCancel)
                    ExcelWriter?.Abort();
                ExcelWriter?.Dispose();
                ExcelWriter = null;
            }
        }

        // Runs on the UI thread: closes the text file, the progress window and this window. The
        // transfer is marked complete only when nothing cancelled it.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            IsClosed = true;
            if (exportError != null)
            {
                ProgressBar.ReportError("Export failed: " + exportError.Message, "Error");
            }

            FileWrite?.Close();
            ProgressBar.Close();
            Close();

            if (!ProgressBar.IsCancel)
                ProgressBar.CompleteTransfer();
        });
    }


    #endregion

    #region Support

    private void ColumnTextBoxChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(ColumnTextBox.Text))
            ColumnPlaceholder.Visibility = Visibility.Visible;
        else
            ColumnPlaceholder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The header text comes from the driver and is queued like every other write, so it keeps its
    /// place in the order.
    /// </summary>
    private void ExportSQLHeader()
    {
        if (DatabaseSv.database == null)
            return;

        string query = DatabaseSv.database.DumpDatabaseHeader();
        WriteQueue.Enqueue(() => FileWrite?.Write(query));
    }

    private void ExportPostDataStatements()
    {
        if (ProgressBar.IsCancel || PostDataStatements.Count == 0)
            return;

        // Each statement is normalized to one trailing semicolon and a blank line, and the block
        // is preceded by two line breaks. For example, ["CREATE INDEX i ON t(a)"] becomes newline,
        // newline, "CREATE INDEX i ON t(a);", newline, newline.
        string query = Environment.NewLine
            + Environment.NewLine
            + string.Join(
                "",
                PostDataStatements.Select(statement => statement.Trim().TrimEnd(';') + ";" + Environment.NewLine + Environment.NewLine));

        WriteQueue.Enqueue(() => FileWrite?.Write(query));
    }

    private void ExportSQLFooter()
    {
        if (DatabaseSv.database == null)
            return;

        string query = DatabaseSv.database.DumpDatabaseFooter();
        WriteQueue.Enqueue(() => FileWrite?.Write(query));
    }

    /// <summary>
    /// Blocks the calling thread until ExcelQueue has room, then copies the rows so the queued
    /// action keeps its own list.
    /// </summary>
    private void QueueExcelRows(List<RowInterface> rows)
    {
        if (rows.Count == 0 || ProgressBar.IsCancel)
            return;

        try
        {
            WaitForExcelQueueCapacity();
            if (ProgressBar.IsCancel)
                return;

            var rowsToWrite = rows.ToList();
            ExcelQueue?.Enqueue(() =>
            {
                if (ProgressBar.IsCancel)
                    return;

                // Runs on ExcelQueue. The written-row counter and progress move only after
                // WriteRows returns.
                ProgressBar.UpdateStatus("Writing Excel rows...");
                ExcelWriter?.WriteRows(rowsToWrite);
                ExcelWrittenRows += rowsToWrite.Count;
                ProgressBar.UpdateProgress(ExcelWrittenRows);
            });
        }
        catch (Exception ex)
        {
            HandleExcelExportError("Excel export failed", ex);
        }
    }

    /// <summary>
    /// The cancel predicate lets the wait end as soon as the progress window is cancelled.
    /// </summary>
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

    /// <summary>
    /// Marks the export as cancelled, stops ExcelQueue and reports the error synchronously on the
    /// UI thread.
    /// </summary>
    private void HandleExcelExportError(string message, Exception ex)
    {
        AppDelegate.Logger($"{message}: {ex}");
        ProgressBar.IsCancel = true;
        ExcelQueue?.Cancel();
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            ProgressBar.ReportError("Export failed: " + ex.Message, "Error");
        });
    }


    #endregion

    private string GetSwapChar()
    {
        return CsvExportOptionHelper.GetSelectedQuoteValue(SwapList);
    }

    private string GettLineBreakChar()
    {
        // The list shows escape sequences as literal text. They are mapped to the real characters,
        // and any other text falls back to "\n".
        switch (LineBreakList.Text)
        {
            case @"\n": return "\n";
            case @"\r\n": return "\r\n";
            case @"\r": return "\r";
            default: return "\n";
        }
    }

    private string GetDelimiterChar()
    {
        return CsvExportOptionHelper.GetSelectedDelimiterValue(DelimiterList);
    }

    /// <summary>
    /// Resource references keep the tab view's background and border in sync with the current theme
    /// resources.
    /// </summary>
    private void LoadTheme()
    {
        ExportTabView.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AppWindowSurfaceBrush");
        ExportTabView.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ControlBorderColorBrush");
    }

}
