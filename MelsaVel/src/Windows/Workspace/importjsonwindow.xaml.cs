/*
 * Previews a JSON file in a read-only grid and imports its rows into a database table, either an
 * existing one or one created from the file. A background scan fills the preview, and RenderHeader
 * then puts one combobox above each preview column. Each combobox maps its column to a table
 * column, or to a data type when a new table is created. At import time, ImportJSON saves the
 * combobox selections into ComboBoxIndices, and ReadRows turns them into SelectedColumns. ReadRows
 * then streams the rows through AppendData, which gathers them into batches that ImportRows sends
 * to the database service's queue as insert queries. JSONLoadVersion and the cancellation sources
 * let newer loads, cancel requests and window closing stop older work, while ProgressBar.IsCancel
 * is the flag every import stage checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class ImportJSONWindow : Window, INotifyPropertyChanged
    {
        // tag of match columns combobox
        const int MATCH_COLUMNS_BY_NAME_AND_ORDER_TAG = 0;
        const int MATCH_COLUMNS_BY_NAME_AND_ORDER_CASE_INSENSITIVE_TAG = 1;
        const int MATCH_COLUMNS_BY_NAME_TAG = 2;
        const int MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG = 3;
        const int MATCH_COLUMNS_BY_ORDER_TAG = 4;
        /// <summary>
        /// Tags 5 and 6 are offered only when a new table is created; MatchColumnsChanged turns
        /// them into MapType values and leaves MatchColumns alone.
        /// </summary>
        const int AUTO_DETECT_COLUMNS_DATA_TYPE_TAG = 5;
        const int CREATE_TABLE_WITH_ALL_TEXT_COLUMNS_TAG = 6;

        // tag of map type
        const int AUTO_DETECT_MAP_TYPE = 0;
        /// <summary>
        /// Under this map type AutoMapType returns "text" for every column, as long as preview rows
        /// exist and a database object is present.
        /// </summary>
        const int ALL_TEXT_MAP_TYPE = 1;

        /// <summary>
        /// ImportJSON replaces this with ProgressBar.WorkingDatabase, so the create-table query,
        /// the column fetches and all inserts of an import run on that service and its queue.
        /// </summary>
        public DatabaseService DatabaseSv;
        public readonly ProgressBarWindow ProgressBar;
        public readonly TableContentV4 TableData;
        /// <summary>
        /// Scan result of the last preview load that finished; it is set on the UI thread only
        /// after the version check passes. ImportJSON reuses it instead of scanning the file again.
        /// </summary>
        private JsonImportScanResult CachedJSON;
        /// <summary>
        /// Raised by every LoadJSON call and by OnClosed; callbacks of a load compare the version
        /// they captured with this value and drop out when a newer load has started.
        /// </summary>
        private int JSONLoadVersion;
        /// <summary>
        /// Token source of the preview scan in progress; DisposeCachedJSON cancels it before a new
        /// scan starts.
        /// </summary>
        private CancellationTokenSource JSONLoadCancellation;
        /// <summary>
        /// Cancelled by the progress window's cancel button, by a new import and by closing the
        /// window; ReadRows passes its token to the row enumeration.
        /// </summary>
        private CancellationTokenSource ImportCancellation;
        /// <summary>
        /// Columns of the target table, taken from the result of a one-row fetch; null when the
        /// placeholder entry is selected, and filled again after a new table is created.
        /// </summary>
        private List<ColumnInterface> ResColumns;
        /// <summary>
        /// Sum of the Size values of the rows now in BufferRows; AppendData compares it with
        /// MaxChunkSize to decide when a batch is sent.
        /// </summary>
        private double ChunkSize;
        /// <summary>
        /// One-based row numbers of the first and last buffered row; both are 0 while the buffer is
        /// empty, and error details use them as the batch range.
        /// </summary>
        private int BufferStartRow;
        private int BufferEndRow;
        private double FileSize;
        /// <summary>
        /// One of tags 0 to 4; it stays 0 (name and order) until MatchColumnsChanged runs, because
        /// that handler is attached only after the first selection is made.
        /// </summary>
        private int MatchColumns;
        private int MapType;
        /// <summary>
        /// Passed to DatabaseHelper.GetSQLQuery for every batch; reset to ERROR each time the
        /// insert options are rebuilt.
        /// </summary>
        private SQLOnDuplicate OnDuplicate;

        /// <summary>
        /// Number of rows confirmed imported; it grows on the queue thread after each batch's
        /// queries succeed and drives the progress bar and the error messages.
        /// </summary>
        private double ProgressPoint { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private string Schema { get; set; }
        private string FileName { get; set; }
        private string FilePath { get; set; }

        private SQLItem Item { get; set; }

        public DataGridHeadersVisibility TableAndViewHeadersVisibility => DataGridHeadersVisibility.Column;

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts a drag; DragMove needs the left button to be down.
            if (e.ChangedButton != MouseButton.Left || e.LeftButton != MouseButtonState.Pressed) return;
            DragMove();
        }

        #region Match Columns

        public ObservableCollection<ComboBoxItem> MatchingSource { get; } = new ObservableCollection<ComboBoxItem>();
        public ObservableCollection<ComboBoxItem> InsertOptionSource { get; } = new ObservableCollection<ComboBoxItem>();
        /// <summary>
        /// One entry per header combobox, in column order, taken from SelectedIndex when the import
        /// starts. 0 means "Do not import", 1 is the separator, and n from 2 up means
        /// ResColumns[n-2], so index 4 picks ResColumns[2]. In create-table mode the entries first
        /// hold data-type positions and are then rewritten into this form.
        /// </summary>
        private List<int> ComboBoxIndices = new List<int>();

        /// <summary>
        /// Target columns in the order of the source indices that ReadRows passes to the row
        /// enumeration; ImportRows and BuildSelectedMappingSummary read them in that same order.
        /// </summary>
        private readonly List<ColumnInterface> SelectedColumns = new List<ColumnInterface>();
        /// <summary>
        /// Preview column names saved at import start, used to label the source side of the mapping
        /// summary.
        /// </summary>
        private readonly List<string> ImportColumnNames = new List<string>();
        /// <summary>
        /// Rows of the batch being gathered; AppendData copies and clears it whenever a batch is
        /// sent.
        /// </summary>
        private readonly List<List<string>> BufferRows = new List<List<string>>();
        /// <summary>
        /// One entry of 1 per buffered row, so adding a batch's entries to ProgressPoint raises it
        /// by that batch's row count.
        /// </summary>
        private readonly List<double> SizeBuffer = new List<double>();
        /// <summary>
        /// Upper bound for the summed row sizes of one batch; a batch is also closed once it holds
        /// 500 rows.
        /// </summary>
        private readonly double MaxChunkSize = 1000000.0f;

        #endregion

        /// <summary>
        /// Reads the file name and size, builds the progress window and the preview grid, then
        /// fills the comboboxes and starts the first preview load.
        /// </summary>
        public ImportJSONWindow(DatabaseService databaseSv, string filePath, SQLItem item, string schema)
        {
            this.DatabaseSv = databaseSv;
            FileName = Path.GetFileNameWithoutExtension(filePath);
            FileSize = SystemService.GetFileSize(filePath);
            FilePath = filePath;
            this.Schema = schema;

            this.ProgressBar = new ProgressBarWindow(databaseSv);
            this.ProgressBar.InitializeComponent();
            this.ProgressBar.ProgressBar.Minimum = 0;

            TableData = new TableContentV4(databaseSv);

            // Must run before any named control (labels, comboboxes, HeaderGrid) is touched below.
            InitializeComponent();
            this.FileNameAndSizeLabel.Text = FileName + " - " + SystemService.GetFormattedSizeString((long)FileSize);
            this.TableContainer.Children.Add(this.TableData);

            this.InitialLizeProgressBar();
            this.BuildMatchingSource();
            this.BuildInsertOptionSource();
            this.CustomTableData();
            // Runs last because LoadDelegations attaches the selection handlers only after the
            // encoding, table and matching comboboxes have their first selections, so that setup
            // fires no reloads.
            this.LoadResource(item);
        }

        #region Custom and default value

        /// <summary>
        /// The preview is read-only, with fixed column order and width. Its horizontal scroll is
        /// copied to HeaderScrollViewer so each header combobox stays above its column.
        /// </summary>
        private void CustomTableData()
        {
            this.TableData.Type = RowType.Data;
            this.TableData.IsReadOnly = true;
            this.TableData.CanUserSortColumns = false;
            this.TableData.CanUserResizeColumns = false;
            this.TableData.CanUserReorderColumns = false;

            this.TableData.HorizontalScrollChanged += (offset) =>
            {
                this.HeaderScrollViewer.ScrollToHorizontalOffset(offset);
            };
        }

        private void InitialLizeProgressBar()
        {
            this.ProgressBar.InitializeComponent();
            this.ProgressBar.TitleLabel.SetResourceReference(ContentControl.ContentProperty, "Import_json");
            this.ProgressBar.ProgressBar.Minimum = 0;
            // The cancel button on the progress window reaches the running import through this
            // handler.
            this.ProgressBar.Cancel += this.ProgressBarCancelHandler;
        }

        /// <summary>
        /// Sets the flag that ReadRows, AppendData and the queued batch actions check, and cancels
        /// the import token so the row enumeration stops with OperationCanceledException.
        /// </summary>
        private void ProgressBarCancelHandler(object sender, EventArgs e)
        {
            this.ProgressBar.IsCancel = true;
            ImportCancellation?.Cancel();
        }


        #endregion

        private void LoadResource(SQLItem item)
        {
            LoadEncodings();
            LoadTableAndFunctions(item);
        }

        /// <summary>
        /// Fills the table picker with a placeholder entry (null item) followed by the tables,
        /// grouped by schema. For the PostgreSQL-family drivers listed, rows in pg_catalog and
        /// information_schema are left out. When a given item is found, its columns are fetched on
        /// the database queue before the JSON loads, so RenderHeader can preselect matches.
        /// </summary>
        private void LoadTableAndFunctions(SQLItem item)
        {
            var itemSources = new List<ComboBoxSQLItem> { new ComboBoxSQLItem(Localizer.Localized("Select_table"), "", null) };
            var tables = this.DatabaseSv.Tables;
            // Sorts by schema, then by name, so the grouped list shows schemas and tables in
            // order.
            tables.Sort(SchemaComparision);

            foreach (var tb in tables)
            {
                if (this.DatabaseSv.connection.Driver() == SQLDriver.PostgreSQL ||
                    this.DatabaseSv.connection.Driver() == SQLDriver.Redshift ||
                    this.DatabaseSv.connection.Driver() == SQLDriver.Vertica ||
                    this.DatabaseSv.connection.Driver() == SQLDriver.Greenplum)
                {
                    if (tb.Schema == "pg_catalog" || tb.Schema == "information_schema") continue;
                    itemSources.Add(new ComboBoxSQLItem(tb.Name, tb.Schema, tb));
                }
                else
                {
                    itemSources.Add(new ComboBoxSQLItem(tb.Name, tb.Schema, tb));
                }
            }
            var lcv = new ListCollectionView(itemSources);
            lcv.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
            this.ItemComboBox.ItemsSource = lcv;

            if (item != null)
            {
                // GroupName holds the schema, so a table is found only when both name and schema
                // are equal.
                var selectedItem = itemSources.FirstOrDefault(i => i.Name == item.Name && i.GroupName == item.Schema);
                if (selectedItem != null)
                {
                    this.Item = item;
                    this.ItemComboBox.SelectedItem = selectedItem;

                    // FetchRowQuery asks for one row only for its column list; ResColumns is set
                    // before LoadJSON runs on the UI thread, so the header built after the preview
                    // can match names.
                    this.DatabaseSv.Queue.Enqueue(() =>
                    {
                        var query = this.DatabaseSv.FetchRowQuery(Item, 1);
                        var result = this.DatabaseSv.ExecuteQuery(query);
                        this.ResColumns = result.Columns;
                        this.Dispatcher.Invoke(() =>
                        {
                            LoadJSON();
                            LoadDelegations();
                        });
                    });
                    // Skips the fallback below, so LoadJSON and LoadDelegations run only once on
                    // each path.
                    return;
                }
            }
            
            // No item given or none matched: the placeholder is selected, and the preview loads
            // with no table columns to match.
            this.ItemComboBox.SelectedIndex = 0;
            LoadJSON();
            LoadDelegations();
        }

        /// <summary>
        /// Orders tables by schema first and by name within a schema, using string CompareTo.
        /// </summary>
        private int SchemaComparision(SQLItem item1, SQLItem item2)
        {
            if (item1.Schema != item2.Schema)
            {
                return item1.Schema.CompareTo(item2.Schema);
            }
            else
            {
                return item1.Name.CompareTo(item2.Name);
            }
        }

        #region Load Data

        /// <summary>
        /// Offers a fixed list of encodings; UTF-8 is selected before EncodingChanged is attached,
        /// so this first choice starts no reload.
        /// </summary>
        private void LoadEncodings()
        {
            var utf8Encoding = new TextEncoding("utf8", Encoding.UTF8);
            var encodings = new List<TextEncoding>
                                {
                                    utf8Encoding,
                                    new TextEncoding("ascii", Encoding.ASCII),
                                    new TextEncoding("iso2022JP", Encoding.GetEncoding("iso-2022-jp")),
                                    new TextEncoding("isoLatin1", Encoding.GetEncoding("iso-8859-1")),
                                    new TextEncoding("isoLatin2", Encoding.GetEncoding("iso-8859-2")),
                                    new TextEncoding("japaneseEUC", Encoding.GetEncoding("EUC-JP")),
                                    new TextEncoding("macOSRoman", Encoding.GetEncoding("macintosh")),
                                    new TextEncoding("shiftJIS", Encoding.GetEncoding("shift-JIS")),
                                    new TextEncoding("unicode", Encoding.Unicode),
                                    new TextEncoding("utf16", Encoding.GetEncoding("utf-16")),
                                    new TextEncoding("utf16BigEndian", Encoding.BigEndianUnicode),
                                    new TextEncoding("utf32", Encoding.UTF32),
                                    new TextEncoding("windowsCP1250", Encoding.GetEncoding("windows-1250")),
                                    new TextEncoding("windowsCP1251", Encoding.GetEncoding("windows-1251")),
                                    new TextEncoding("windowsCP1252", Encoding.GetEncoding("windows-1252")),
                                    new TextEncoding("windowsCP1253", Encoding.GetEncoding("windows-1253")),
                                    new TextEncoding("windowsCP1254", Encoding.GetEncoding("windows-1254"))
                                };
            var lcv = new ListCollectionView(encodings);

            this.EncodingComboBox.ItemsSource = lcv;
            this.EncodingComboBox.SelectedValue = utf8Encoding;
        }

        /// <summary>
        /// Runs once per window, on exactly one path of LoadTableAndFunctions; running it twice
        /// would attach every handler twice.
        /// </summary>
        private void LoadDelegations()
        {
            this.CreateTableCheckBox.Checked += this.CreateNewTableChanged;
            this.CreateTableCheckBox.Unchecked += this.CreateNewTableChanged;
            this.EncodingComboBox.SelectionChanged += this.EncodingChanged;
            this.ItemComboBox.SelectionChanged += this.TableChanged;
            this.MatchColumnCbb.SelectionChanged += this.MatchColumnsChanged;
        }

        /// <summary>
        /// Clears the grid, cancels the previous scan and starts a new one on the thread pool, with
        /// a numbered load version. Preview columns and rows are built off the UI thread, then
        /// given to the grid on the UI thread. Example: if an encoding change starts load 4 while
        /// load 3 still runs, load 3's token is cancelled and its callbacks see 3 != 4 and return.
        /// </summary>
        private void LoadJSON()
        {
            this.TableData.CleanUpData();
            this.DisposeCachedJSON();

            // Falls back to UTF-8 when no encoding is selected.
            var encoding = (this.EncodingComboBox.SelectedValue as TextEncoding)?.Encoding ?? Encoding.UTF8;
            var loadVersion = ++JSONLoadVersion;
            var cancellation = new CancellationTokenSource();

            JSONLoadCancellation = cancellation;
            ShowReadingProgress();

            // Created on the UI thread, so Progress<T> posts reports back to it; reports from a
            // stale or cancelled load are ignored.
            var readingProgress = new Progress<double>(value =>
            {
                if (loadVersion != JSONLoadVersion || cancellation.IsCancellationRequested) return;
                UpdateReadingProgress(value);
            });

            Task.Run(() =>
            {
                // Null means the scan was cancelled or failed; LoadJSONData has already reported
                // any failure.
                var parsed = LoadJSONData(encoding, cancellation.Token, readingProgress);
                if (parsed == null)
                {
                    // Hides the overlay only if this load is still current, which also enables the
                    // import button again while CachedJSON stays null.
                    HideReadingProgress(loadVersion);
                    return;
                }

                var columns = BuildPreviewColumns(parsed, out var columnsDic);
                var rows = BuildPreviewRows(parsed, columnsDic);

                this.TableData.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (loadVersion != JSONLoadVersion || cancellation.IsCancellationRequested) return;
                    CachedJSON = parsed;
                    // Every preview column gets the same fixed width of 110, which RenderHeader
                    // reads back for its comboboxes.
                    this.TableData.IsFixedHeaderWidth = true;
                    this.TableData.FixedHeaderWidth = 110;
                    this.TableData.AppendData(columns, rows);
                    // RenderHeader waits for the grid to finish loading, because it reads column
                    // widths and ResColumns from the grid.
                    this.TableData.FinishLoadingData(() =>
                    {
                        if (loadVersion != JSONLoadVersion || cancellation.IsCancellationRequested) return;
                        this.RenderHeader();
                        this.HideReadingProgress(loadVersion);
                    });
                }));
            }, cancellation.Token);
        }

        /// <summary>
        /// Scans the file for its columns, row count and preview rows. Cancellation returns null
        /// quietly. Any other failure is shown through the progress window's error report and also
        /// returns null, so callers only need to test for null.
        /// </summary>
        private JsonImportScanResult LoadJSONData(Encoding encoding, CancellationToken cancellationToken, IProgress<double> progress = null)
        {
            try
            {
                return JsonImportHelper.ScanPreview(
                    FilePath,
                    encoding,
                    100,
                    cancellationToken,
                    progress);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (JsonImportException ex)
            {
                // The file path is filled in when missing, so the detail text always names the
                // file.
                if (ex.FilePath == null)
                {
                    ex.FilePath = FilePath;
                }
                ProgressBar.ReportError(
                    GetJSONLoadErrorMessage(ex),
                    Localizer.Localized("Error"),
                    new AlertOption { MoreDetail = BuildJSONErrorDetail(ex) });
            }
            catch (Exception ex)
            {
                ProgressBar.ReportError(
                    Localizer.Localized("Invalid_json_file"),
                    Localizer.Localized("Error"),
                    new AlertOption { MoreDetail = ex.Message });
            }
            return null;
        }

        /// <summary>
        /// Messages starting with "Json_" are treated as localization keys. Otherwise a known row
        /// gives, for example, RowNumber 1234 as "Could not read JSON row 1,234." with
        /// current-culture separators, and anything else gives the generic invalid-file text.
        /// </summary>
        private string GetJSONLoadErrorMessage(JsonImportException ex)
        {
            if (ex.Message.StartsWith("Json_", StringComparison.Ordinal))
            {
                return Localizer.Localized(ex.Message);
            }
            if (ex.RowNumber.HasValue)
            {
                return "Could not read JSON row " + FormatCount(ex.RowNumber.Value) + ".";
            }
            return Localizer.Localized("Invalid_json_file");
        }

        /// <summary>
        /// Missing values come from the import state. Example: no RowNumber, ImportedRows 1500, no
        /// TotalRows and RowCount 2000 give "Could not import JSON row 1,501. Imported 1,500/2,000
        /// rows."
        /// </summary>
        private string GetJSONImportErrorMessage(JsonImportException ex, JsonImportScanResult parsed)
        {
            int rowNumber = ex.RowNumber ?? ((ex.ImportedRows ?? (int)ProgressPoint) + 1);
            int importedRows = ex.ImportedRows ?? (int)ProgressPoint;
            int totalRows = ex.TotalRows ?? parsed.RowCount;
            return "Could not import JSON row " + FormatCount(rowNumber) + ". Imported " + FormatCount(importedRows) + "/" + FormatCount(totalRows) + " rows.";
        }

        /// <summary>
        /// Adds one line per field the exception carries and skips the fields it lacks, then always
        /// ends with the underlying error. TrimEnd removes the last line break.
        /// </summary>
        private string BuildJSONErrorDetail(JsonImportException ex, string mappingSummary = null)
        {
            var detail = new StringBuilder();
            if (!string.IsNullOrEmpty(ex.FilePath))
            {
                detail.AppendLine("File: " + ex.FilePath);
            }
            if (ex.RowNumber.HasValue)
            {
                detail.AppendLine("Row: " + FormatCount(ex.RowNumber.Value));
            }
            if (!string.IsNullOrEmpty(ex.ColumnName))
            {
                detail.AppendLine("Column: " + ex.ColumnName);
            }
            if (ex.LineNumber.HasValue)
            {
                detail.AppendLine("Line: " + FormatCount(ex.LineNumber.Value + 1));
            }
            if (ex.BytePositionInLine.HasValue)
            {
                detail.AppendLine("Byte position in line: " + FormatCount(ex.BytePositionInLine.Value));
            }
            if (ex.ImportedRows.HasValue && ex.TotalRows.HasValue)
            {
                detail.AppendLine("Imported rows: " + FormatCount(ex.ImportedRows.Value) + "/" + FormatCount(ex.TotalRows.Value));
            }
            if (ex.BatchStartRow.HasValue && ex.BatchEndRow.HasValue)
            {
                detail.AppendLine("Batch rows: " + FormatCount(ex.BatchStartRow.Value) + "-" + FormatCount(ex.BatchEndRow.Value));
            }
            if (!string.IsNullOrEmpty(mappingSummary))
            {
                detail.AppendLine("Mapping: " + mappingSummary);
            }
            detail.AppendLine("Error: " + GetJSONOriginalMessage(ex));
            return detail.ToString().TrimEnd();
        }

        /// <summary>
        /// Detail for a failed insert batch: file, progress, batch range, the column mapping and
        /// the database's own message.
        /// </summary>
        private string BuildDatabaseImportErrorDetail(JsonImportScanResult parsed, int batchStartRow, int batchEndRow, int importedRows, string databaseMessage)
        {
            var detail = new StringBuilder();
            detail.AppendLine("File: " + parsed.FilePath);
            detail.AppendLine("Imported rows: " + FormatCount(importedRows) + "/" + FormatCount(parsed.RowCount));
            detail.AppendLine("Batch rows: " + FormatCount(batchStartRow) + "-" + FormatCount(batchEndRow));
            detail.AppendLine("Mapping: " + BuildSelectedMappingSummary());
            detail.AppendLine("Database error: " + databaseMessage);
            return detail.ToString();
        }

        /// <summary>
        /// Walks ComboBoxIndices and pairs the k-th non-zero entry with SelectedColumns[k].
        /// Example: indices [0, 3, 2] with SelectedColumns [b, a] give "name2 -&gt; b, name3 -&gt;
        /// a". A source without a saved name is labelled "#" plus its one-based position.
        /// </summary>
        private string BuildSelectedMappingSummary()
        {
            var mappings = new List<string>();
            for (int source = 0, selected = 0; source < ComboBoxIndices.Count && selected < SelectedColumns.Count; source++)
            {
                if (ComboBoxIndices[source] == 0) continue;
                var importName = source < ImportColumnNames.Count ? ImportColumnNames[source] : "#" + (source + 1);
                mappings.Add(importName + " -> " + SelectedColumns[selected].Name);
                selected++;
            }
            return string.Join(", ", mappings);
        }

        /// <summary>
        /// Prefers the inner exception's message, then a localized text for key-like messages, and
        /// otherwise the exception's OriginalMessage.
        /// </summary>
        private string GetJSONOriginalMessage(JsonImportException ex)
        {
            if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
            {
                return ex.InnerException.Message;
            }
            if (ex.Message.StartsWith("Json_", StringComparison.Ordinal) || ex.Message == "Invalid_json_file")
            {
                return Localizer.Localized(ex.Message);
            }
            return ex.OriginalMessage;
        }

        /// <summary>
        /// "N0" gives group separators and no decimals in the current culture, for example 12345.6
        /// becomes "12,346" in English cultures.
        /// </summary>
        private static string FormatCount(double value)
        {
            return value.ToString("N0");
        }

        /// <summary>
        /// May be called from any thread; it moves itself to the UI thread. The import button stays
        /// disabled while the file is being read.
        /// </summary>
        private void ShowReadingProgress()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ShowReadingProgress);
                return;
            }

            ReadingJSONOverlay.Visibility = Visibility.Visible;
            ReadingJSONProgressBar.IsIndeterminate = false;
            ReadingJSONProgressBar.Value = 0;
            ReadingJSONProgressTextBlock.Text = "0%";
            ImportButton.IsEnabled = false;
        }

        /// <summary>
        /// Posts itself at Background priority when called off the UI thread. The fraction is
        /// clamped to 0..100 percent: 0.456 shows 45.6 on the bar and "45%" as text, and 1.2 shows
        /// 100.
        /// </summary>
        private void UpdateReadingProgress(double progress)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateReadingProgress(progress)), DispatcherPriority.Background);
                return;
            }

            double percent = Math.Max(0, Math.Min(100, progress * 100));
            ReadingJSONProgressBar.Value = percent;
            ReadingJSONProgressTextBlock.Text = ((int)percent) + "%";
        }

        /// <summary>
        /// Ignored when a newer load has started, so an older load finishing late cannot hide the
        /// overlay of the current one.
        /// </summary>
        private void HideReadingProgress(int loadVersion)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => HideReadingProgress(loadVersion)), DispatcherPriority.Background);
                return;
            }

            if (loadVersion != JSONLoadVersion) return;
            ReadingJSONOverlay.Visibility = Visibility.Collapsed;
            ReadingJSONProgressBar.Value = 0;
            ReadingJSONProgressTextBlock.Text = "0%";
            ImportButton.IsEnabled = true;
        }

        /// <summary>
        /// Makes one text-typed column per scanned column, with index i, and a dictionary from that
        /// index to the column for BuildPreviewRows.
        /// </summary>
        private List<ColumnInterface> BuildPreviewColumns(JsonImportScanResult parsed, out Dictionary<int, ColumnInterface> columnsDic)
        {
            var cols = new List<ColumnInterface>();
            columnsDic = new Dictionary<int, ColumnInterface>();
            for (int i = 0; i < parsed.Columns.Count; i++)
            {
                var column = new ColumnData(parsed.Columns[i], i, -1, 25, 0, DataType.PG_text, "", "", "", "");
                cols.Add(column);
                columnsDic.Add(i, column);
            }
            return cols;
        }

        /// <summary>
        /// Gives every preview row a field for every column. Rows shorter than the column list, and
        /// null values, leave an empty FieldData with no Data set.
        /// </summary>
        private List<RowInterface> BuildPreviewRows(JsonImportScanResult parsed, Dictionary<int, ColumnInterface> columnsDic)
        {
            var rows = new List<RowInterface>();
            foreach (var row in parsed.PreviewRows)
            {
                var data = new Dictionary<int, FieldDataInterface>();
                foreach (var pair in columnsDic)
                {
                    FieldDataInterface field = new FieldData();
                    if (pair.Key < row.Values.Count)
                    {
                        string value = row.Values[pair.Key];
                        if (value != null)
                        {
                            field.Data = value;
                        }
                    }
                    data[pair.Key] = field;
                }
                rows.Add(new RowData(data, columnsDic));
            }
            return rows;
        }

        /// <summary>
        /// Rebuilds the header row: one combobox per preview column, each listing "Do not import",
        /// a separator, then either the target table's column names or the database's data types in
        /// create-table mode. Because the first two entries are fixed, index n from 2 up means
        /// ResColumns[n-2] when an existing table is used. A combobox is enabled only when the list
        /// has more than those two entries.
        /// </summary>
        private void RenderHeader()
        {
            foreach (var child in this.HeaderGrid.Children)
            {
                if (!(child is ComboBox comboBox)) continue;
                // The old comboboxes are unhooked before removal so they stop calling back.
                comboBox.SelectionChanged -= this.ColumnSelectionChanged;
            }

            this.HeaderGrid.ColumnDefinitions.Clear();
            this.HeaderGrid.Children.Clear();
            // One list is shared by all comboboxes of this render, so a type added for one column
            // appears in every combobox's list.
            var headerDataSources = new List<object> { Localizer.Localized("Do_not_import"), new Separator() };
            var hasMatchedDatabaseColumns = false;

            if (CreateTableCheckBox.IsChecked != true)
            {
                if (Item != null && ResColumns != null)
                {
                    hasMatchedDatabaseColumns = true;
                    foreach (var column in ResColumns)
                    {
                        headerDataSources.Add(column.Name);
                    }
                }
            }
            else
            {
                // With no database object the type list is empty, and apart from any type added
                // below only the two fixed entries remain.
                var databaseDataTypes = this.DatabaseSv.database?.DataTypes() ?? new List<string>();
                headerDataSources.AddRange(databaseDataTypes);
            }

            for (var i = 0; i < this.TableData.ResColumns.Count; i++)
            {
                var width = this.TableData.GetColumnWidth(i);
                // Width comes from the preview column, so each combobox sits exactly above its
                // column.
                var databaseColumnCbb = new ComboBox
                {
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    ItemsSource = headerDataSources,
                    SelectedIndex = 0,
                    Width = width,
                    Height = 26,
                    IsEnabled = headerDataSources.Count > 2,
                    Style = (Style)FindResource("CSVImportHeaderComboBox")
                };
                if (CreateTableCheckBox.IsChecked != true)
                {
                    if (hasMatchedDatabaseColumns)
                    {
                        // Preselection follows the current matching mode; an empty name leaves "Do
                        // not import" selected.
                        var matchedDatabaseColumnName = GetMatchedColumnNameAt(i);
                        if (!string.IsNullOrEmpty(matchedDatabaseColumnName))
                        {
                            databaseColumnCbb.SelectedValue = matchedDatabaseColumnName;
                        }
                    }
                }
                else
                {
                    // The type is guessed from the first preview row and added to the shared list
                    // if the database does not already offer it, so SelectedValue can find it.
                    var databaseColumnType = AutoMapType(this.TableData.ResColumns[i], this.TableData.ResRows);
                    if (!headerDataSources.Contains(databaseColumnType))
                    {
                        headerDataSources.Add(databaseColumnType);
                    }
                    databaseColumnCbb.SelectedValue = databaseColumnType;
                }
                // Attached after the first selection is set, so building the header fires no
                // ColumnSelectionChanged call.
                databaseColumnCbb.SelectionChanged += this.ColumnSelectionChanged;

                Grid.SetColumn(databaseColumnCbb, i);
                Grid.SetRow(databaseColumnCbb, 0);
                this.HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
                this.HeaderGrid.Children.Add(databaseColumnCbb);
            }

            // Refreshes the column-count text once all comboboxes exist.
            UpdateJSONMatchingColumnResult();
        }

        /// <summary>
        /// An encoding change reloads and re-renders the whole preview, because values and columns
        /// can differ.
        /// </summary>
        private void EncodingChanged(object sender, SelectionChangedEventArgs e)
        {
            this.LoadJSON();
        }

        /// <summary>
        /// The placeholder clears ResColumns and re-renders without matches. Any other table has
        /// its columns fetched on the database queue; Item is read when the queued action runs, so
        /// the selection current at that moment is used.
        /// </summary>
        private void TableChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender == this.ItemComboBox)
            {
                if (this.ItemComboBox.SelectedValue is ComboBoxSQLItem item)
                {
                    this.Item = item.Item;
                    if (this.Item == null)
                    {
                        this.ResColumns = null;
                        this.RenderHeader();
                        return;
                    }
                    this.DatabaseSv.Queue.Enqueue(() =>
                    {
                        var query = this.DatabaseSv.FetchRowQuery(Item, 1);
                        var result = this.DatabaseSv.ExecuteQuery(query);
                        this.ResColumns = result.Columns;
                        this.Dispatcher.Invoke(() => this.RenderHeader());
                    });
                }
            }
        }

        #endregion

        /// <summary>
        /// Create-table mode disables the table picker, switches the matching options between the
        /// name/order modes and the type modes, and rebuilds the header.
        /// </summary>
        private void CreateNewTableChanged(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox))
            {
                return;
            }

            this.ItemComboBox.IsEnabled = !CreateTableCheckBox.IsChecked.GetValueOrDefault();
            this.BuildMatchingSource();
            this.RenderHeader();
        }

        /// <summary>
        /// Uses the cached scan or scans again on the UI thread, opens the transfer window and then
        /// switches to its working database. It saves the header selections and starts ReadRows on
        /// the thread pool, directly or after creating the table, then hides the window. The window
        /// stays alive until Dismiss closes it.
        /// </summary>
        private async void ImportJSON()
        {
            Encoding encoding = (this.EncodingComboBox.SelectedValue as TextEncoding)?.Encoding ?? Encoding.UTF8;
            // With no cached scan (for example after a failed or cancelled preview), the file is
            // scanned synchronously without progress reports.
            var parsed = CachedJSON ?? LoadJSONData(encoding, CancellationToken.None);
            if (parsed == null)
            {
                return;
            }
            CachedJSON = parsed;
            ImportCancellation?.Cancel();
            ImportCancellation = new CancellationTokenSource();
            var importToken = ImportCancellation.Token;

            // If the transfer window does not start, the import stops and the window stays
            // visible.
            if (!await ProgressBar.BeginTransferAsync(this, true, "", false, Path.GetFileName(FilePath), false))
                return; 
            DatabaseSv = ProgressBar.WorkingDatabase;

            ProgressPoint = 0;
            ProgressBar.IsCancel = false;
            ProgressBar.ProgressBar.Maximum = parsed.RowCount;
            ProgressBar.Total = parsed.RowCount;
            ProgressBar.FileName.Content = this.FileName;
            ProgressBar.ProgressTitle.Content = GetProgressTitle(0);
            ProgressBar.ProgressBar.Value = ProgressPoint;

            // Buffers and snapshots are cleared because the same window fields are reused by every
            // import.
            this.BufferRows.Clear();
            this.SizeBuffer.Clear();
            this.ChunkSize = 0;
            this.BufferStartRow = 0;
            this.BufferEndRow = 0;
            this.ComboBoxIndices.Clear();
            this.ImportColumnNames.Clear();

            foreach (var column in TableData.ResColumns)
            {
                ImportColumnNames.Add(column.Name);
            }
            // RenderHeader adds one combobox per column in order, so ComboBoxIndices[i] is column
            // i's selection.
            foreach (var child in this.HeaderGrid.Children)
            {
                if (!(child is ComboBox comboBox)) continue;
                this.ComboBoxIndices.Add(comboBox.SelectedIndex);
            }

            // CreateTable queues the CREATE statement and returns the table object at once. The
            // action queued next checks IsCancel, which CreateTable's queued action sets on
            // failure, and then reads the new table's columns.
            if (CreateTableCheckBox.IsChecked == true)
            {
                this.Item = CreateTable();
                this.DatabaseSv.Queue.Enqueue(() =>
                {
                    if (this.ProgressBar.IsCancel)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            this.ProgressBar.Hide();
                            this.ProgressBar.ReportError(Localizer.Localized("Create_table_failed"), Localizer.Localized("Error"), null);
                            this.Dismiss();
                        });

                        return;
                    }
                    var query1 = this.DatabaseSv.FetchRowQuery(Item, 1);
                    var result = this.DatabaseSv.ExecuteQuery(query1);
                    this.ResColumns = result.Columns;

                    // The created table must have exactly one column per imported JSON column; any
                    // other count is reported as a failed create.
                    if (ResColumns.Count != this.ComboBoxIndices.FindAll(o => { return o != 0; }).Count)
                    {
                        ProgressBar.IsCancel = true;
                        this.ProgressBar.ReportError(Localizer.Localized("Create_table_failed"),Localizer.Localized("Error"),null);
                        this.Dismiss();
                        return;
                    }
                    // Each imported column is matched by case-insensitive name to its created
                    // column, and its entry becomes column.Index + 2, the form ReadRows expects.
                    // Example: "Price" found as "price" with Index 2 gives 4, which maps to
                    // ResColumns[2]. This relies on each column's Index equalling its position in
                    // ResColumns.
                    for (int i = 0; i < this.TableData.ResColumns.Count; ++i)
                    {
                        if (this.ComboBoxIndices[i] != 0)
                        {
                            var column = ResColumns.Find(e => { return e.Name.ToLower() == this.TableData.ResColumns[i].Name.ToLower(); });
                            if (column == null)
                            {
                                ProgressBar.IsCancel = true;
                                this.ProgressBar.ReportError(Localizer.Localized("Map_column_table_failed"), Localizer.Localized("Error"), null);
                                this.Dismiss();
                                return;
                            }
                            this.ComboBoxIndices[i] = column.Index + 2;
                        }
                    }

                    // ReadRows runs on the thread pool, not on the queue thread, because
                    // AppendData waits for the queue to drain and the queue thread must stay free
                    // to drain it.
                    Task.Run(() => this.ReadRows(parsed, ResColumns, encoding, importToken));
                });
            }
            else
            {
                // With no target table nothing is imported.
                if (Item == null)
                {
                    return;
                }
                // A null column list becomes empty, so ReadRows drops every mapping.
                Task.Run(() => this.ReadRows(parsed, ResColumns ?? new List<ColumnInterface>(), encoding, importToken));
            }

            Hide();
        }

        /// <summary>
        /// Turns the saved combobox indices into the source columns to read (sourceIndexMap) and
        /// the target columns (SelectedColumns), in matching order. It streams rows with one-based
        /// numbers into AppendData and finally flushes with finished = true. Errors while reading
        /// stop the import, fill in missing context on the exception and report it on the UI
        /// thread.
        /// </summary>
        private void ReadRows(JsonImportScanResult parsed, List<ColumnInterface> ResColumns, Encoding encoding, CancellationToken cancellationToken)
        {
            List<int> sourceIndexMap = new List<int>();
            // Works on a copy of the saved indices.
            List<int> normalizedMap = ComboBoxIndices.ToList();
            SelectedColumns.Clear();
            for (int source = 0; source < normalizedMap.Count; source++)
            {
                int comboValue = normalizedMap[source];
                if (comboValue == 0) continue;

                int columnIndex = comboValue - 2;
                // Skips the separator (1 gives -1) and any index beyond the target table's
                // columns.
                if (columnIndex < 0 || columnIndex >= ResColumns.Count) continue;

                sourceIndexMap.Add(source);
                SelectedColumns.Add(ResColumns[columnIndex]);
            }

            try
            {
                int rowNumber = 0;
                foreach (var row in JsonImportHelper.EnumerateImportRows(parsed.FilePath, encoding, sourceIndexMap, parsed.Columns, cancellationToken))
                {
                    // A cancel returns without the final flush, so no further batches or Dismiss
                    // are queued from here.
                    if (ProgressBar.IsCancel) return;
                    rowNumber++;
                    AppendData(false, row.Values, row.Size, rowNumber, parsed);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (JsonImportException ex)
            {
                ProgressBar.IsCancel = true;
                if (ex.FilePath == null)
                {
                    ex.FilePath = parsed.FilePath;
                }
                if (ex.ImportedRows == null)
                {
                    ex.ImportedRows = (int)ProgressPoint;
                }
                if (ex.TotalRows == null)
                {
                    ex.TotalRows = parsed.RowCount;
                }
                // A batch range is attached only while a batch is buffered, since 0 marks an empty
                // buffer.
                if (BufferStartRow > 0 && BufferEndRow > 0)
                {
                    if (ex.BatchStartRow == null) ex.BatchStartRow = BufferStartRow;
                    if (ex.BatchEndRow == null) ex.BatchEndRow = BufferEndRow;
                }

                this.Dispatcher.Invoke(() =>
                {
                    ProgressBar.ReportError(
                        GetJSONImportErrorMessage(ex, parsed),
                        Localizer.Localized("Error"),
                        new AlertOption { MoreDetail = BuildJSONErrorDetail(ex, BuildSelectedMappingSummary()) });
                    Dismiss();
                });
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // Sends the last partial batch and queues Dismiss; rowNumber is just passed on with no
            // row.
            AppendData(true, null, 0, parsed.RowCount, parsed);
        }

        /// <summary>
        /// Adds a row to the current batch while the batch has fewer than 500 rows and the row
        /// keeps the summed size under MaxChunkSize. An empty buffer always takes the row.
        /// Otherwise the buffered batch is sent and the row starts a new one. Example: rows of size
        /// 3000 fill 333 rows (999,000); the 334th would reach 1,002,000, so the 333 are sent and
        /// row 334 starts the next batch.
        /// </summary>
        private void AppendData(bool finished, List<string> row, double size, int rowNumber, JsonImportScanResult parsed)
        {
            if (row != null && BufferRows.Count < 500 && (BufferRows.Count == 0 || ChunkSize + size < MaxChunkSize) && !finished)
            {
                if (BufferRows.Count == 0)
                {
                    BufferStartRow = rowNumber;
                }
                BufferEndRow = rowNumber;
                BufferRows.Add(row);
                SizeBuffer.Add(1);
                ChunkSize += size;
                return;
            }

            // Back-pressure: once more than 10 actions are queued, reading pauses until 5 or fewer
            // remain or the import is cancelled, so the reader cannot run far ahead of the
            // database thread.
            if (this.DatabaseSv.Queue.Count > 10)
            {
                while (this.DatabaseSv.Queue.Count > 5 && !ProgressBar.IsCancel)
                {
                    Thread.Sleep(100);
                }
            }

            if (ChunkSize > 0)
            {
                // The batch is copied because the shared buffers are cleared and reused at once,
                // while the batch action stays queued.
                var cacheBufferRows = new List<List<string>>();
                var cacheSizeBuffer = new List<double>();

                cacheBufferRows.AddRange(BufferRows);
                cacheSizeBuffer.AddRange(SizeBuffer);
                int batchStartRow = BufferStartRow;
                int batchEndRow = BufferEndRow;

                this.BufferRows.Clear();
                this.SizeBuffer.Clear();
                this.ChunkSize = 0;
                this.BufferStartRow = 0;
                this.BufferEndRow = 0;

                ImportRows(cacheBufferRows, cacheSizeBuffer, batchStartRow, batchEndRow, parsed);
            }

            if (row != null)
            {
                // The row that did not fit starts the new batch, so its size replaces ChunkSize
                // instead of being added.
                BufferRows.Add(row);
                SizeBuffer.Add(1);
                ChunkSize = size;
                BufferStartRow = rowNumber;
                BufferEndRow = rowNumber;
            }

            // On the final call, any rows still buffered are sent, then Dismiss is queued behind
            // every batch action already in the queue.
            if (finished)
            {
                if (BufferRows.Count > 0 && !ProgressBar.IsCancel)
                {
                    ImportRows(BufferRows, SizeBuffer, BufferStartRow, BufferEndRow, parsed);
                }
                this.DatabaseSv.Queue.Enqueue(() => { this.Dismiss(); });
            }
        }

        /// <summary>
        /// Picks a table name not yet used in the target schema by adding a counter: "orders", then
        /// "orders_1", "orders_2" and so on. It describes one column per imported JSON column, with
        /// the type text shown in that column's header combobox, and queues the generated
        /// statements. The returned object describes the table before the queued statement has run.
        /// </summary>
        private SQLItem CreateTable()
        {
            var ItemName = this.FileName;
            var suffix = 0;
            // Only tables in the same schema count, and names are compared case-sensitively.
            while (this.DatabaseSv.Tables.Find(x => x.Schema == this.Schema && x.Name.Equals(ItemName)) != null)
            {
                suffix += 1;
                ItemName = String.Format("{0}_{1}", this.FileName, suffix);
            }

            var table = new SQLItem("", this.Schema, ItemName, "table", this.DatabaseSv.database)
            {
                WillInsert = true
            };

            for (var i = 0; i < this.ComboBoxIndices.Count; i++)
            {
                if (this.ComboBoxIndices[i] == 0) continue;
                var columnName = this.TableData.ResColumns[i].Name;
                RowInterface row = table.AddEmptyRow(RowType.Structure, new List<ColumnInterface>(), new List<string>(), false);
                // Children[i] is column i's combobox, because RenderHeader adds only comboboxes,
                // one per column, in order. Without a combobox the database's default type or
                // "TEXT" is used.
                var type = (this.HeaderGrid.Children[i] as ComboBox)?.Text ?? this.DatabaseSv.database?.DefaultDataType() ?? "TEXT";

                row.Add("column_name", 0, 25, DataType.PG_text);
                row.Add("data_type", 1, 25, DataType.PG_text);
                row.Update(columnName, 0);
                row.Update(type, 1);
            }

            var queries = DatabaseHelper.GenerateInsertItemQueries(table);
            // All generated statements are joined into one string and run as a single query.
            var query = String.Join("", queries);

            this.DatabaseSv.Queue.Enqueue(() =>
            {
                var result = this.DatabaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data));

                // A failure sets IsCancel, which makes the follow-up action queued by ImportJSON
                // stop, and closes both windows.
                if (result != null && result.Status == QueryResultInterface.STATUS.ERROR)
                {
                    ProgressBar.IsCancel = true;
                    this.ProgressBar.ReportError(result.Message, Localizer.Localized("Error"), new AlertOption { DatabaseSv = this.DatabaseSv });
                    this.Dismiss();
                }
            });
            return table;
        }

        /// <summary>
        /// Builds the insert statements on the calling thread, with the current SelectedColumns and
        /// OnDuplicate, then queues a single action for the whole batch. That action runs the
        /// statements in order, stops at the first result that is not OK, and otherwise adds the
        /// batch's row count to ProgressPoint and updates the progress display. A null result
        /// counts as success.
        /// </summary>
        private void ImportRows(List<List<string>> rows, List<double> sizes, int batchStartRow, int batchEndRow, JsonImportScanResult parsed)
        {
            if (rows.Count == 0 || Item == null) return;
            var queries = DatabaseHelper.GetSQLQuery(DatabaseSv, Item, rows, SelectedColumns, OnDuplicate);

            this.DatabaseSv.Queue.Enqueue(() =>
                                    {
                                        if (ProgressBar.IsCancel) return;
                                        foreach (var insert in queries)
                                        {
                                            var result = this.DatabaseSv.ExecuteQuery(new QueryParams(insert, QueryType.Data));

                                            if (result != null && result.Status != QueryResultInterface.STATUS.OK)
                                            {
                                                // If the import was already cancelled, the action
                                                // returns quietly, so only the first failure is
                                                // reported.
                                                if (ProgressBar.IsCancel) return;
                                                ProgressBar.IsCancel = true;
                                                ProgressBar.ReportError(
                                                    result.Message,
                                                    Localizer.Localized("Error"),
                                                    new AlertOption
                                                    {
                                                        DatabaseSv = this.DatabaseSv,
                                                        MoreDetail = BuildDatabaseImportErrorDetail(parsed, batchStartRow, batchEndRow, (int)ProgressPoint, result.Message)
                                                    });
                                                this.Dismiss();
                                                return;
                                            }
                                        }

                                        // Each size entry is 1, so a 500-row batch moves
                                        // ProgressPoint by 500.
                                        foreach (var size in sizes)
                                        {
                                            ProgressPoint += size;
                                        }

                                        ProgressBar.Dispatcher.Invoke(() =>
                                        {
                                            ProgressBar.ProgressTitle.Content = GetProgressTitle(ProgressPoint);
                                            ProgressBar.ProgressBar.Value = ProgressPoint;
                                            ProgressBar.UpdateTaskbar(ProgressPoint);
                                        });
                                    });
        }

        /// <summary>
        /// Fills the localized "done of total" text; the total is 0 when no scan is cached.
        /// </summary>
        private string GetProgressTitle(double progress)
        {
            return string.Format(Localizer.Localized("Progress_count_rows"), FormatCount(progress), FormatCount(CachedJSON?.RowCount ?? 0));
        }

        /// <summary>
        /// Depth-first search of the visual tree; it does not look inside an element that already
        /// matches T.
        /// </summary>
        private IList<T> FindChildren<T>(DependencyObject element) where T : FrameworkElement
        {
            var list = new List<T>();
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                if (!(VisualTreeHelper.GetChild(element, i) is FrameworkElement item)) continue;

                if (item is T item1)
                {
                    list.Add(item1);
                }
                else
                {
                    list.AddRange(this.FindChildren<T>(item));
                }
            }
            return list;
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, or null. The loop
        /// body always returns on its first pass, so recursion does the walking.
        /// </summary>
        private T FindParent<T>(DependencyObject element) where T : FrameworkElement
        {
            if (element == null)
            {
                return null;
            }

            while (VisualTreeHelper.GetParent(element) is FrameworkElement parent)
            {
                if (parent is T t) return t;
                return FindParent<T>(parent);
            }
            return null;
        }

        /// <summary>
        /// Stops any preview scan in progress and drops the cached scan, so the next import either
        /// uses a fresh preview or scans again.
        /// </summary>
        private void DisposeCachedJSON()
        {
            JSONLoadCancellation?.Cancel();
            CachedJSON = null;
        }

        /// <summary>
        /// Raising the version makes pending preview callbacks drop out; cancelling the import
        /// token stops row enumeration when the window closes, including closes made through
        /// Dismiss.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            JSONLoadVersion++;
            ImportCancellation?.Cancel();
            DisposeCachedJSON();
            base.OnClosed(e);
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A table must be selected unless a new one will be created. The SafeMode.Validate check,
        /// given a comment-style label, must pass before the import starts.
        /// </summary>
        private void StartImporting(object sender, RoutedEventArgs e)
        {
            if (this.CreateTableCheckBox.IsChecked != true && this.Item == null)
            {
                this.ProgressBar.ReportError(Localizer.Localized("No_table_selected"), Localizer.Localized("Error"), null);
            }
            else if (SafeMode.Validate("-- " + Localizer.Localized("Import_json"), this.DatabaseSv, this))
                this.ImportJSON();
        }

        /// <summary>
        /// Called from the thread pool and the queue thread, so both windows are closed on the UI
        /// thread.
        /// </summary>
        private void Dismiss()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.ProgressBar.Close();
                this.Close();
            });
        }

        #region Match Columns

        /// <summary>
        /// Create-table mode offers the two type options, and existing-table mode the five matching
        /// options. The first entry is selected each time.
        /// </summary>
        private void BuildMatchingSource()
        {
            this.MatchingSource.Clear();
            if (this.CreateTableCheckBox.IsChecked.GetValueOrDefault())
            {
                MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = AUTO_DETECT_COLUMNS_DATA_TYPE_TAG }, "Auto_detect_Columns_data_type"));
                MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = CREATE_TABLE_WITH_ALL_TEXT_COLUMNS_TAG }, "Create_table_with_all_text_Columns"));
            }
            else
            {
                MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MATCH_COLUMNS_BY_NAME_AND_ORDER_TAG }, "Match_Columns_by_Name_and_Order"));
                MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MATCH_COLUMNS_BY_NAME_AND_ORDER_CASE_INSENSITIVE_TAG }, "Match_Columns_by_Name_and_Order_Case_insensitive"));
                MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MATCH_COLUMNS_BY_NAME_TAG }, "Match_Columns_by_Name"));
                MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG }, "Match_Columns_by_Name_Case_insensitive"));
                MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MATCH_COLUMNS_BY_ORDER_TAG }, "Match_Columns_by_Order"));
            }

            MatchColumnCbb.SelectedIndex = 0;
        }

        /// <summary>
        /// A tag that is not an int counts as mode 0. Matching modes set MatchColumns, the two type
        /// modes set MapType, and the header is rebuilt in every case.
        /// </summary>
        private void MatchColumnsChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null) return;
            var item = comboBox.SelectedItem as ComboBoxItem;
            if (item == null) return;

            var mode = 0;
            if (item.Tag is int number) mode = number;

            switch (mode)
            {
                case MATCH_COLUMNS_BY_NAME_AND_ORDER_TAG:
                case MATCH_COLUMNS_BY_NAME_AND_ORDER_CASE_INSENSITIVE_TAG:
                case MATCH_COLUMNS_BY_NAME_TAG:
                case MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG:
                case MATCH_COLUMNS_BY_ORDER_TAG:
                    this.MatchColumns = mode;
                    break;

                case AUTO_DETECT_COLUMNS_DATA_TYPE_TAG:
                    MapType = AUTO_DETECT_MAP_TYPE;
                    break;

                case CREATE_TABLE_WITH_ALL_TEXT_COLUMNS_TAG:
                    MapType = ALL_TEXT_MAP_TYPE;
                    break;
            }

            this.RenderHeader();
        }

        /// <summary>
        /// In create-table mode every preview column is imported, so the preview's column count
        /// fills both places. With a table, the text counts the comboboxes with an index above 0;
        /// index 1 is the separator. Without a table it shows "...".
        /// </summary>
        private void UpdateJSONMatchingColumnResult()
        {
            if (CreateTableCheckBox.IsChecked == true)
            {
                MatchColumnTextBlock.Text = string.Format(
                    Localizer.Localized("JSON_0_columns_import_1_columns"),
                    TableData.ResColumns.Count,
                    TableData.ResColumns.Count);
                return;
            }

            if (Item != null && ResColumns != null)
            {
                int matchedColumns = 0;
                foreach (var child in HeaderGrid.Children)
                {
                    if (child is ComboBox comboBox && comboBox.SelectedIndex > 0)
                    {
                        matchedColumns++;
                    }
                }

                MatchColumnTextBlock.Text = string.Format(
                    Localizer.Localized("JSON_0_columns_table_1_columns_matched_2_columns"),
                    TableData.ResColumns.Count,
                    ResColumns.Count,
                    matchedColumns);
            }
            else
            {
                MatchColumnTextBlock.Text = "...";
            }
        }

        private void ColumnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateJSONMatchingColumnResult();
        }

        /// <summary>
        /// Gives the table column name to preselect for preview column i, or an empty string. Any i
        /// at or beyond the table's column count gets no match, even in name-only modes. Example:
        /// JSON [id, Name] against table [id, name] gives "id", "" in mode 0; "id", "name" in mode
        /// 1; "id", "" in mode 2; "id", "name" in mode 3. Mode 4 keeps the positional name
        /// ResColumns[i].
        /// </summary>
        private string GetMatchedColumnNameAt(int i)
        {
            if (Item == null || ResColumns == null || i >= ResColumns.Count)
            {
                return string.Empty;
            }

            var resColumnName = ResColumns[i].Name;
            var resColumnNames = ResColumns.Select(o => { return o.Name; });
            if (MatchColumns == MATCH_COLUMNS_BY_NAME_AND_ORDER_TAG)
            {
                resColumnName = (TableData.ResColumns[i].Name == ResColumns[i].Name) ? ResColumns[i].Name : string.Empty;
            }
            if (MatchColumns == MATCH_COLUMNS_BY_NAME_AND_ORDER_CASE_INSENSITIVE_TAG)
            {
                resColumnName = (TableData.ResColumns[i].Name.ToLower() == ResColumns[i].Name.ToLower()) ? ResColumns[i].Name : string.Empty;
            }
            if (MatchColumns == MATCH_COLUMNS_BY_NAME_TAG)
            {
                resColumnName = resColumnNames.Contains(TableData.ResColumns[i].Name) ? TableData.ResColumns[i].Name : string.Empty;
            }
            if (MatchColumns == MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG)
            {
                resColumnName = string.Empty;
                foreach (var v in resColumnNames)
                {
                    if (v.ToLower() == TableData.ResColumns[i].Name.ToLower())
                    {
                        resColumnName = v;
                        break;
                    }
                }
            }
            return resColumnName;
        }

        /// <summary>
        /// Guesses a column type from the first preview row only. Integer is tested before floating
        /// point and boolean, so a value that passes several tests gets the first match. The type
        /// name is then chosen per driver, for example "int4" on PostgreSQL and "integer" on
        /// SQLite. With no rows or no database object, the default type (or "TEXT") is returned.
        /// </summary>
        private string AutoMapType(ColumnInterface column, List<RowInterface> rows)
        {
            if (rows.Count == 0 || this.DatabaseSv.database == null)
            {
                return this.DatabaseSv.database?.DefaultDataType() ?? "TEXT";
            }

            var row = rows[0]; // first row

            var drv = this.DatabaseSv.database.Driver();
            switch (MapType)
            {
                case AUTO_DETECT_MAP_TYPE:
                    var value = row.Raw(column.Index);
                    if (value == null)
                    {
                        // A null value breaks out of the switch and falls through to the
                        // database's default type.
                        break;
                    }
                    if (StringUtils.IsInt(value))
                    {
                        if (new List<SQLDriver> { SQLDriver.PostgreSQL, SQLDriver.Redshift, SQLDriver.Vertica }.Contains(drv))
                        {
                            return "int4";
                        }
                        else if (drv == SQLDriver.SQLite || drv == SQLDriver.DuckDB || drv == SQLDriver.LibSQL || drv == SQLDriver.CloudflareD1)
                        {
                            return "integer";
                        }
                        else
                        {
                            return "int";
                        }
                    }
                    else if (StringUtils.IsDouble(value))
                    {
                        return "float";
                    }
                    else if (StringUtils.IsBool(value))
                    {
                        if (new List<SQLDriver> { SQLDriver.MariaDB, SQLDriver.MySQL, SQLDriver.MariaDB }.Contains(drv))
                        {
                            return "BOOLEAN";
                        }
                        if (drv == SQLDriver.MicrosoftSQLServer)
                        {
                            return "BIT";
                        }
                        else if (drv == SQLDriver.SQLite || drv == SQLDriver.DuckDB || drv == SQLDriver.LibSQL || drv == SQLDriver.CloudflareD1)
                        {
                            return "integer";
                        }
                        else
                        {
                            return "bool";
                        }
                    }
                    else
                    {
                        if (new List<SQLDriver> { SQLDriver.Cassandra, SQLDriver.MySQL, SQLDriver.MariaDB }.Contains(drv))
                        {
                            return "TEXT";
                        }
                        else
                        {
                            return "text";
                        }
                    }

                case ALL_TEXT_MAP_TYPE:
                    return "text";
            }

            return this.DatabaseSv.database.DefaultDataType();
        }

        #endregion

        #region Insert option

        /// <summary>
        /// Raised through OnPropertyChanged in BuildInsertOptionSource; it is collapsed for drivers
        /// without insert options.
        /// </summary>
        public Visibility InsertOptionVisibility { get; set; }

        /// <summary>
        /// Offers duplicate-handling choices only for MySQL and PostgreSQL; for other drivers the
        /// list stays empty and OnDuplicate stays ERROR. The handler is detached while the list is
        /// rebuilt, so clearing it and selecting the first entry do not change OnDuplicate.
        /// </summary>
        private void BuildInsertOptionSource()
        {
            this.InsertOptionCbb.SelectionChanged -= this.InsertOptionChanged;
            this.InsertOptionSource.Clear();
            switch (this.DatabaseSv.database?.Driver())
            {
                case SQLDriver.MySQL:
                    this.InsertOptionSource.Add(new ComboBoxItem { Content = "STOP ON ERROR", DataContext = SQLOnDuplicate.ERROR });
                    this.InsertOptionSource.Add(new ComboBoxItem { Content = "REPLACE", DataContext = SQLOnDuplicate.REPLACE });
                    this.InsertOptionSource.Add(new ComboBoxItem { Content = "UPDATE ON DUPLICATE", DataContext = SQLOnDuplicate.UPDATE });
                    break;
                case SQLDriver.PostgreSQL:
                    this.InsertOptionSource.Add(new ComboBoxItem { Content = "STOP ON ERROR", DataContext = SQLOnDuplicate.ERROR });
                    this.InsertOptionSource.Add(new ComboBoxItem { Content = "UPDATE ON DUPLICATE", DataContext = SQLOnDuplicate.UPDATE });
                    break;
            }

            OnDuplicate = SQLOnDuplicate.ERROR;
            if (this.InsertOptionSource.Count > 0)
            {
                this.InsertOptionVisibility = Visibility.Visible;
                this.InsertOptionCbb.SelectedIndex = 0;
            }
            else
            {
                this.InsertOptionVisibility = Visibility.Collapsed;
            }
            this.InsertOptionCbb.SelectionChanged += this.InsertOptionChanged;
            this.OnPropertyChanged("InsertOptionVisibility");
        }

        /// <summary>
        /// Stores the chosen duplicate mode from the item's DataContext; ImportRows reads it when
        /// building each batch's queries.
        /// </summary>
        private void InsertOptionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox comboBox && comboBox == this.InsertOptionCbb)) return;

            if (comboBox.SelectedItem is ComboBoxItem item)
            {
                if (item.DataContext is SQLOnDuplicate onDuplicate)
                {
                    if (onDuplicate != OnDuplicate)
                    {
                        OnDuplicate = onDuplicate;
                    }
                }
            }
        }

        #endregion
    }
}
