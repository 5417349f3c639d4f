/*
 * Previews a CSV file, lets the user map its columns onto an existing table or onto column types
 * for a new table, and then streams the whole file into the database in batches. LoadCSV parses up
 * to 100 records on a worker task and hands them to the embedded grid. RenderHeader then places
 * one combo box above each grid column, and the selected index of each box encodes that column's
 * mapping. ImportCSV records those indices, optionally creates the table first, and starts
 * StreamReading on a background task; it passes each row to AppendData, which groups rows into
 * batches for ImportRows. Database work runs as closures enqueued on DatabaseSv.Queue, progress is
 * counted in bytes of the file, and the shared ProgressBar.IsCancel flag stops the chain from any
 * stage.
 */
using CsvHelper;
using CsvHelper.Configuration;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace;

public partial class ImportCsvWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Tag values stored on the MatchColumnCbb items. Values 0 to 4 choose a matching mode for an
    /// existing table and are copied into MatchColumns. Values 5 and 6 are offered only when a new
    /// table is created, and they set MapType instead.
    /// </summary>
    private const int MATCH_COLUMNS_BY_NAME_AND_ORDER_TAG = 0;
    private const int MATCH_COLUMNS_BY_NAME_AND_ORDER_CASE_INSENSITIVE_TAG = 1;
    private const int MATCH_COLUMNS_BY_NAME_TAG = 2;
    private const int MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG = 3;
    private const int MATCH_COLUMNS_BY_ORDER_TAG = 4;
    private const int AUTO_DETECT_COLUMNS_DATA_TYPE_TAG = 5;
    private const int CREATE_TABLE_WITH_ALL_TEXT_COLUMNS_TAG = 6;
    /// <summary>
    /// MapType values read by AutoMapType: 0 guesses a type from the first preview value, and 1
    /// gives every column the text type.
    /// </summary>
    private const int AUTO_DETECT_MAP_TYPE = 0;
    private const int ALL_TEXT_MAP_TYPE = 1;
    /// <summary>
    /// Sentinel values for the last delimiter and quote entries. Selecting one opens an input
    /// dialog instead of reloading the preview.
    /// </summary>
    private const string CUSTOM_DELIMITER_VALUE = "__melsavel_custom_delimiter__";
    private const string CUSTOM_QUOTE_VALUE = "__melsavel_custom_quote__";
    /// <summary>
    /// Not readonly because ImportCSV replaces it with the progress window's working database
    /// before any import work is queued.
    /// </summary>
    public DatabaseService DatabaseSv;
    public readonly ProgressBarWindow ProgressBar;
    public readonly TableContentV4 TableData;
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    #region Properties

    private string Schema { get; set; }
    private string FileName { get; set; }
    private string FilePath { get; set; }
    /// <summary>
    /// Bytes of the file accounted for so far. The progress bar's maximum is FileSize, so this
    /// value is its current position.
    /// </summary>
    private double ProgressPoint { get; set; }
    /// <summary>
    /// Columns of the target table, taken from a one-row fetch, with any column named ROWID removed
    /// under Oracle. Position k in this list corresponds to index k + 2 in a header combo box.
    /// </summary>
    private List<ColumnInterface> ResColumns;
    /// <summary>
    /// Byte total of the rows currently held in BufferRows; AppendData compares it with
    /// MaxChunkSize.
    /// </summary>
    private double ChunkSize;
    private double FileSize;
    /// <summary>
    /// Bytes the reader decoded plus any skipped byte order mark. StreamReading compares it with
    /// FileSize to detect a file that ended early.
    /// </summary>
    private double TotalSize;
    private int MatchColumns;
    private int MapType;
    /// <summary>
    /// Incremented by each LoadCSV call. A preview task publishes its result only if this counter
    /// still equals the value it captured, so a slow load cannot overwrite a newer one.
    /// </summary>
    private int CSVLoadVersion;
    /// <summary>
    /// Duplicate-key behaviour passed to query generation. BuildInsertOptionSource resets it to
    /// ERROR, and InsertOptionChanged updates it.
    /// </summary>
    private SQLOnDuplicate OnDuplicate;
    private SQLItem? Item { get; set; }

    public DataGridHeadersVisibility TableAndViewHeadersVisibility =>
        DataGridHeadersVisibility.Column;

    /// <summary>
    /// Lets the borderless window be moved by dragging with the left mouse button.
    /// </summary>
    private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    #endregion
    #region Matching and Insert Option ComboBox State
    /// <summary>
    /// Items bound to the matching-mode and insert-option combo boxes. They are rebuilt in place so
    /// the bindings stay attached.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ComboBoxItem> MatchingSource { get; } = new System.Collections.ObjectModel.ObservableCollection<ComboBoxItem>();
    public System.Collections.ObjectModel.ObservableCollection<ComboBoxItem> InsertOptionSource { get; } = new System.Collections.ObjectModel.ObservableCollection<ComboBoxItem>();
    /// <summary>
    /// Snapshot of each header combo's SelectedIndex, taken when the import starts. 0 means "do not
    /// import"; for an existing table, index k + 2 points to ResColumns[k].
    /// </summary>
    private List<int> ComboBoxIndices = new List<int>();
    /// <summary>
    /// Target columns, in the same order as the values StreamReading puts into each row.
    /// StreamReading fills this list, and ImportRows passes it to query generation.
    /// </summary>
    private readonly List<ColumnInterface> SelectedColumns = new();
    /// <summary>
    /// BufferRows and SizeBuffer are parallel lists holding the pending batch and each row's byte
    /// size.
    /// </summary>
    private readonly List<List<string>> BufferRows = new();
    private readonly List<double> SizeBuffer = new();
    /// <summary>
    /// Byte limit for one batch. AppendData also caps a batch at 500 rows.
    /// </summary>
    private readonly double MaxChunkSize = 1_000_000;

    #endregion
    /// <summary>
    /// The progress window and grid are created before InitializeComponent so they can be attached
    /// to its controls. The option lists are filled before LoadResource. LoadResource attaches the
    /// selection handlers last, so the default selections made during setup do not trigger reloads.
    /// </summary>
    public ImportCsvWindow(DatabaseService databaseSv, string filePath, SQLItem? item, string schema)
    {
        DatabaseSv = databaseSv;
        FileName = Path.GetFileNameWithoutExtension(filePath);
        // File size in bytes, used as the progress maximum and as the reference for truncation
        // detection.
        FileSize = SystemService.GetFileSize(filePath);
        FilePath = filePath;
        Schema = schema;
        ProgressBar = new ProgressBarWindow(databaseSv);
        ProgressBar.InitializeComponent();
        ProgressBar.ProgressBar.Minimum = 0;

        TableData = new TableContentV4(databaseSv);
        InitializeComponent();
        // Shows the file name without its extension, followed by a formatted size string.
        FileNameAndSizeLabel.Text = $"{FileName} - {SystemService.GetFormattedSizeString((long)FileSize)}";
        TableContainer.Children.Add(TableData);
        InitialLizeProgressBar();
        BuildMatchingSource();
        BuildInsertOptionSource();
        CustomTableData();
        LoadResource(item);
    }

    /// <summary>
    /// Makes the preview grid read-only and fixes its columns in place, so the header combo boxes
    /// placed above it keep lining up. The grid's horizontal scroll offset is copied to
    /// HeaderScrollViewer for the same reason.
    /// </summary>
    private void CustomTableData()
    {
        TableData.Type = RowType.Data;
        TableData.IsReadOnly = true;
        TableData.CanUserSortColumns = false;
        TableData.CanUserResizeColumns = false;
        TableData.CanUserReorderColumns = false;
        TableData.HorizontalScrollChanged += offset =>
        {
            HeaderScrollViewer.ScrollToHorizontalOffset(offset);
        };
    }

    /// <summary>
    /// Sets the title of the shared progress window and routes its Cancel event to the IsCancel
    /// flag. The reader loop and the queued batches poll that flag.
    /// </summary>
    private void InitialLizeProgressBar()
    {
        ProgressBar.InitializeComponent();
        ProgressBar.TitleLabel.SetResourceReference(ContentProperty, "Import_csv");
        ProgressBar.ProgressBar.Minimum = 0;
        ProgressBar.Cancel += ProgressBarCancelHandler;
    }


    private void ProgressBarCancelHandler(object? sender, EventArgs e)
    {
        ProgressBar.IsCancel = true;
    }

    #region Resources
    /// <summary>
    /// Fills the delimiter, quote and encoding lists before the table list, because
    /// LoadTableAndFunctions ends by loading the preview, which reads those selections.
    /// </summary>
    private void LoadResource(SQLItem? item)
    {
        LoadDelimiters();
        LoadQuotes();
        LoadEncodings();
        LoadTableAndFunctions(item);
    }

    /// <summary>
    /// The first entry is a placeholder whose Item is null, so index 0 means no table is chosen.
    /// Tables are sorted by schema and then name, and the drop-down groups them by schema.
    /// </summary>
    private void LoadTableAndFunctions(SQLItem? item)
    {
        var items = new List<ComboBoxSQLItem>()
        {
            new(Localizer.Localized("Select_table"), "", null)
        };
        var tables = DatabaseSv.Tables;
        tables.Sort(SchemaComparision);
        foreach (SQLItem tableItem in tables)
        {
            // For these PostgreSQL-family drivers, tables in the pg_catalog and information_schema
            // schemas are left out of the list.
            if (DatabaseSv.connection.Driver() == SQLDriver.PostgreSQL || DatabaseSv.connection.Driver() == SQLDriver.Redshift || DatabaseSv.connection.Driver() == SQLDriver.Vertica || DatabaseSv.connection.Driver() == SQLDriver.Greenplum)
            {
                if (tableItem.Schema != "pg_catalog" && tableItem.Schema != "information_schema")
                {
                    items.Add(new ComboBoxSQLItem(tableItem.Name, tableItem.Schema, tableItem));
                }
            }
            else
            {
                items.Add(new ComboBoxSQLItem(tableItem.Name, tableItem.Schema, tableItem));
            }
        }
        var viewSource = new ListCollectionView(items);
        viewSource.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
        ItemComboBox.ItemsSource = viewSource;
        // When a table is passed in and found in the list, its columns are fetched on the database
        // queue before the preview loads, so RenderHeader can offer them. Handlers are attached
        // only afterwards, inside the same dispatcher callback.
        if (item != null)
        {
            var selected = items.FirstOrDefault(i =>
            {
                return i.Name == item.Name && i.GroupName == item.Schema;
            });
            if (selected != null)
            {
                Item = item;
                ItemComboBox.SelectedItem = selected;
                DatabaseSv.Queue.Enqueue(() =>
                {
                    var query = DatabaseSv.FetchRowQuery(Item, 1);
                    var res = DatabaseSv.ExecuteQuery(query);
                    // Under Oracle, a column named ROWID is dropped so it is never offered as a
                    // mapping target.
                    ResColumns = res.Columns.Where(column =>
                        DatabaseSv.database?.Driver() != SQLDriver.Oracle || column.Name != "ROWID".ToString()).ToList();
                    Dispatcher.Invoke(() =>
                    {
                        LoadCSV();
                        LoadDelegations();
                    });
                });
                return;
            }
        }
        // No preselected table: select the placeholder and load the preview immediately on the UI
        // thread.
        ItemComboBox.SelectedIndex = 0;
        LoadCSV();
        LoadDelegations();
    }

    /// <summary>
    /// Orders by schema and then by name, using culture-sensitive string comparison. This keeps
    /// each schema's tables together for the grouped view.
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

    /// <summary>
    /// GetDelimiter resolves these values: single characters are used as they are, and "Tab"
    /// becomes a tab character. Comma is the initial selection.
    /// </summary>
    private void LoadDelimiters()
    {
        var delimiters = new List<object>
        {
            new CsvImportOption(",", ","),
            new CsvImportOption(";", ";"),
            new CsvImportOption("Tab", "Tab"),
            new Separator(),
            new CsvImportOption(Localizer.Localized("Custom_delimiter_dots"), CUSTOM_DELIMITER_VALUE)
        };
        DelimiterComboBox.SelectedValuePath = "Value";
        DelimiterComboBox.ItemsSource = delimiters;
        DelimiterComboBox.SelectedValue = ",";
    }

    /// <summary>
    /// GetQuote resolves these values: "Space" becomes a space character, and the double quote is
    /// the initial selection.
    /// </summary>
    private void LoadQuotes()
    {
        var quotes = new List<object>
        {
            new CsvImportOption("\"", "\""),
            new CsvImportOption("'", "'"),
            new CsvImportOption("Space", "Space"),
            new Separator(),
            new CsvImportOption(Localizer.Localized("Custom_quote_dots"), CUSTOM_QUOTE_VALUE)
        };
        QuoteComboBox.SelectedValuePath = "Value";
        QuoteComboBox.ItemsSource = quotes;
        QuoteComboBox.SelectedValue = "\"";
    }

    /// <summary>
    /// Each entry pairs a label with the Encoding used for both the preview and the import. UTF-8
    /// is selected by default.
    /// </summary>
    private void LoadEncodings()
    {
        var utf8 = new TextEncoding("utf8", Encoding.UTF8);
        var encodings = new ListCollectionView(new List<TextEncoding>()
        {
            utf8,
            new("ascii", Encoding.ASCII),
            new("iso2022JP", Encoding.GetEncoding("iso-2022-jp")),
            new("isoLatin1", Encoding.GetEncoding("iso-8859-1")),
            new("isoLatin2", Encoding.GetEncoding("iso-8859-2")),
            new("japaneseEUC", Encoding.GetEncoding("EUC-JP")),
            new("macOSRoman", Encoding.GetEncoding("macintosh")),
            new("shiftJIS", Encoding.GetEncoding("shift-JIS")),
            new("unicode", Encoding.Unicode),
            new("utf16", Encoding.GetEncoding("utf-16")),
            new("utf16BigEndian", Encoding.BigEndianUnicode),
            new("utf32", Encoding.UTF32),
            new("windowsCP1250", Encoding.GetEncoding("windows-1250")),
            new("windowsCP1251", Encoding.GetEncoding("windows-1251")),
            new("windowsCP1252",  Encoding.GetEncoding("windows-1252")),
            new("windowsCP1253",  Encoding.GetEncoding("windows-1253")),
            new("windowsCP1254", Encoding.GetEncoding("windows-1254"))
        });
        EncodingComboBox.ItemsSource = encodings;
        EncodingComboBox.SelectedValue = utf8;
    }


    #endregion

    #region Delegations
    /// <summary>
    /// Attached only once, after the initial selections are made. Each handler ends by reloading
    /// the preview or re-rendering the header boxes.
    /// </summary>
    private void LoadDelegations()
    {
        CreateTableCheckBox.Checked += CreateNewTableChanged;
        CreateTableCheckBox.Unchecked += CreateNewTableChanged;
        FirstLineHeaderCheckBox.Checked += FirstLineHeaderChanged;
        FirstLineHeaderCheckBox.Unchecked += FirstLineHeaderChanged;
        QuoteComboBox.SelectionChanged += QuoteChanged;
        DelimiterComboBox.SelectionChanged += DelimiterChanged;
        EncodingComboBox.SelectionChanged += EncodingChanged;
        ItemComboBox.SelectionChanged += TableChanged;
        MatchColumnCbb.SelectionChanged += MatchColumnsChanged;
    }
    #endregion

    #region CSV
    /// <summary>
    /// Reads the UI settings on the calling thread, because the worker task below cannot touch the
    /// controls. It then parses the file off the UI thread. With a header record, columns are named
    /// from the trimmed header cells; without one, the first record sets the column count and also
    /// becomes the first preview row.
    /// </summary>
    private void LoadCSV()
    {
        var encoding = (EncodingComboBox.SelectedValue as TextEncoding)?.Encoding;
        var quote = GetQuote(QuoteComboBox.SelectedValue as string);
        var delimiter = GetDelimiter(DelimiterComboBox.SelectedValue as string);
        var isHeaderFirstLine = FirstLineHeaderCheckBox.IsChecked ?? false;
        TableData.CleanUpData();
        // Captured for the stale-result checks when the task finishes.
        var loadVersion = ++CSVLoadVersion;
        Task.Run(() =>
        {
            var columns = new List<ColumnInterface>();
            var columnsDict = new Dictionary<int, ColumnInterface>();
            var rows = new List<RowInterface>();
            StreamReader? stream = null;
            try
            {
                // If the file cannot be opened, the error is reported and the preview stays empty,
                // since it was cleared above.
                stream = new StreamReader(FilePath, encoding);
            }
            catch (Exception e)
            {
                ProgressBar.ReportError(e.Message, "Error");
                return;
            }
            if (stream == null)
                return;
            // BadDataFound gets an empty handler, so malformed quoting is tolerated instead of
            // stopping the preview.
            using var csvReader = new CsvReader(stream, new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture) {
            HasHeaderRecord = isHeaderFirstLine,
            Delimiter = delimiter,
            Quote = quote,
            BadDataFound = ctx => { } });
            if (csvReader.Read())
            {
                if (csvReader.Configuration.HasHeaderRecord && csvReader.ReadHeader() &&
                    csvReader.HeaderRecord != null)
                {
                    for (var i = 0; i < csvReader.HeaderRecord.Length; i++)
                    {
                        // Header cells are trimmed of whitespace and then of the quote character;
                        // for example, ' "price" ' becomes price.
                        var column = new ColumnData(csvReader.HeaderRecord[i].Trim().Trim(quote), i, -1, 25, 0, DataType.PG_text, "", "", "", "");
                        columns.Add(column);
                        columnsDict.Add(i, column);
                    }
                }
                else
                {
                    if (csvReader.Parser.Record != null)
                    {
                        for (var i = 0; i < csvReader.Parser.Record.Length; i++)
                        {
                            // Generated names are the localized "Column" word followed by the
                            // zero-based position.
                            var column = new ColumnData(Localizer.Localized("Column") + $" {i}", i, -1, 25, 0, DataType.PG_text, "", "", "", "");
                            columns.Add(column);
                            columnsDict.Add(i, column);
                        }
                    }
                    var dict = new Dictionary<int, FieldDataInterface>();
                    foreach (var keyVal in columnsDict)
                    {
                        FieldDataInterface fieldData = new FieldData();
                        if (csvReader.Parser.Record != null && keyVal.Key < csvReader.Parser.Record.Length)
                        {
                            var value = csvReader.Parser.Record[keyVal.Key];
                            // Blank cells get the EMPTY constant, and the word NULL in any letter
                            // case is left without data, so the grid can show both apart from
                            // text. Other values lose quote characters at both ends. Fields beyond
                            // a short record's length stay as empty FieldData.
                            if (string.IsNullOrWhiteSpace(value))
                                fieldData.Constant = "EMPTY";
                            else if (value.ToUpper() != "NULL")
                                fieldData.Data = value.Trim(quote);
                        }
                        dict[keyVal.Key] = fieldData;
                    }

                    var row = new RowData(dict, columnsDict);
                    rows.Add(row);
                }
                // Stops once 100 rows are collected. Without a header the first record already
                // counts as one row, so at most 99 more are read.
                while (csvReader.Read())
                {
                    var rowDict = new Dictionary<int, FieldDataInterface>();
                    foreach (var keyVal in columnsDict)
                    {
                        FieldDataInterface fieldData = new FieldData();
                        if (csvReader.Parser.Record != null && keyVal.Key < csvReader.Parser.Record.Length)
                        {
                            var value = csvReader.Parser.Record[keyVal.Key];
                            if (string.IsNullOrWhiteSpace(value))
                                fieldData.Constant = "EMPTY";
                            else if (value.ToUpper() != "NULL")
                                fieldData.Data = value.Trim(quote);
                        }
                        rowDict[keyVal.Key] = fieldData;
                    }
                    var rowData = new RowData(rowDict, columnsDict);
                    rows.Add(rowData);
                    if (rows.Count >= 100)
                    {
                        break;
                    }
                }
            }
            csvReader.Dispose();
            // Back on the grid's thread, the result is dropped if another LoadCSV has started in
            // the meantime. The check is repeated inside FinishLoadingData because that callback
            // can run later still.
            TableData.Dispatcher.Invoke(DispatcherPriority.Normal, () =>
            {
                if (loadVersion != CSVLoadVersion)
                    return;
                // A fixed width of 110 for every column keeps the widths predictable for the
                // header combo boxes that RenderHeader sizes from them.
                TableData.IsFixedHeaderWidth = true;
                TableData.FixedHeaderWidth = 110;
                TableData.AppendData(columns, rows);
                TableData.FinishLoadingData(() =>
                {
                    if (loadVersion != CSVLoadVersion)
                        return;
                    RenderHeader();
                });
            });
        });
    }

    /// <summary>
    /// Rebuilds the row of combo boxes above the grid, one per preview column and each as wide as
    /// its column. Items 0 and 1 are "do not import" and a separator, so real choices start at
    /// index 2; ImportCSV and StreamReading subtract that offset.
    /// </summary>
    private void RenderHeader()
    {
        // Detaches the handlers from the old boxes before they are removed, so clearing them does
        // not trigger count updates.
        foreach (var child in HeaderGrid.Children)
        {
            if (child is ComboBox comboBox)
            {
                comboBox.SelectionChanged -= ColumnSelectionChanged;
            }
        }
        HeaderGrid.ColumnDefinitions.Clear();
        HeaderGrid.Children.Clear();
        var options = new List<object>() {
            Localizer.Localized("Do_not_import"),
            new Separator()
        };
        var hasResolvedColumns = false;
        // For an existing table the choices are its column names. In create-table mode they are
        // the driver's data types.
        if (CreateTableCheckBox.IsChecked != true)
        {
            if (Item != null && ResColumns != null)
            {
                hasResolvedColumns = true;
                foreach (var column in ResColumns)
                {
                    options.Add(column.Name);
                }
            }
        }
        else
        {
            var types = DatabaseSv.database?.DataTypes() ?? new List<string>();
            options.AddRange(types);
        }
        // Shared across all columns, so GetMatchedColumnNameAt can stop two CSV columns from
        // claiming the same table column in the name-only modes.
        var matchedColumnNames = new HashSet<string>();
        for (var i = 0; i < TableData.ResColumns.Count; i++)
        {
            var width = TableData.GetColumnWidth(i);
            // Every box shares the same options list and starts on "do not import". A box is
            // disabled when the list holds only the two fixed entries, for example before a
            // table's columns have been fetched.
            var comboBox = new ComboBox
            {
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                ItemsSource = options,
                SelectedIndex = 0,
                Width = width,
                Height = 26,
                IsEnabled = options.Count > 2,
                Style = (Style)FindResource("CSVImportHeaderComboBox")
            };
            if (CreateTableCheckBox.IsChecked != true)
            {
                if (hasResolvedColumns)
                {
                    // An empty result leaves the box on "do not import".
                    var matchedColumnName = GetMatchedColumnNameAt(i, matchedColumnNames);
                    if (!string.IsNullOrEmpty(matchedColumnName))
                    {
                        comboBox.SelectedValue = matchedColumnName;
                    }
                }
            }
            else
            {
                // AutoMapType can return a type missing from the driver's list. In that case it is
                // appended to the shared options so it can be selected.
                var value = AutoMapType(TableData.ResColumns[i], TableData.ResRows);
                if (!options.Contains(value))
                {
                    options.Add(value);
                }
                comboBox.SelectedValue = value;
            }
            comboBox.SelectionChanged += ColumnSelectionChanged;
            Grid.SetColumn(comboBox, i);
            Grid.SetRow(comboBox, 0);
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(width) });
            HeaderGrid.Children.Add(comboBox);
        }

        // Refreshes the "matched columns" summary for the new boxes.
        UpdateCSVMatchingColumnResult();
    }
    #endregion

    /// <summary>
    /// Ordinary choices reload the preview. The custom entry opens a dialog, and the handler
    /// returns without reloading, because the selection the dialog makes re-enters this handler.
    /// </summary>
    private void DelimiterChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender == DelimiterComboBox)
        {
            if (DelimiterComboBox.SelectedValue is not string delimiterValue)
                return;

            if (delimiterValue == CUSTOM_DELIMITER_VALUE)
            {
                // The previous choice is taken from RemovedItems so it can be restored if the
                // dialog is cancelled or the input is rejected. Comma is the fallback.
                var selectedDelimiterValue = GetCsvImportOptionValue(e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null) ?? ",";
                var selectedDelimiter = GetDelimiter(selectedDelimiterValue);
                var SelectedQuote = GetQuote(QuoteComboBox.SelectedValue as string);
                var confirmationWindow = new Components.ConfirmationWindow(Localizer.Localized("Custom_delimiter_dots"),
                    (isCancel, delimiter) =>
                    {
                        // Accepts exactly one character that differs from both the previous
                        // delimiter and the current quote; for example, | is accepted while , and
                        // " are in use. A new list is assigned so the ComboBox shows the extra
                        // entry, and setting SelectedValue re-enters this handler, which then
                        // reloads the preview.
                        if (!isCancel && !string.IsNullOrEmpty(delimiter) && delimiter.Length == 1 &&
                            delimiter != selectedDelimiter && delimiter != SelectedQuote.ToString())
                        {
                            if (DelimiterComboBox.ItemsSource is List<object> delimiters)
                            {
                                var newDelimiters = new List<object>();
                                newDelimiters.AddRange(delimiters);
                                newDelimiters.Add(new CsvImportOption(delimiter, delimiter));
                                DelimiterComboBox.ItemsSource = newDelimiters;
                                DelimiterComboBox.SelectedValue = delimiter;
                            }
                        }
                        else
                        {
                            // Restoring the previous value also re-enters the handler and reloads
                            // the preview with that value.
                            DelimiterComboBox.SelectedValue = selectedDelimiterValue;
                        }
                    })
                {
                    Owner = this
                };
                confirmationWindow.SetupConfirmationData(Localizer.Localized("Custom_delimiter"), Localizer.Localized("Please_enter_custom_delimiter"), Localizer.Localized("Cancel"), Localizer.Localized("Ok"));
                confirmationWindow.ShowDialog();
                return;
            }
            LoadCSV();
        }
    }

    /// <summary>
    /// Works like DelimiterChanged, but for the quote character. Only the first character of the
    /// entered text is used, so "ab" yields 'a'; it must differ from the previous quote and the
    /// current delimiter.
    /// </summary>
    private void QuoteChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender == QuoteComboBox)
        {
            if (QuoteComboBox.SelectedValue is not string quoteValue)
                return;

            if (quoteValue == CUSTOM_QUOTE_VALUE)
            {
                var selectedQuoteValue = GetCsvImportOptionValue(e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null) ?? "\"";
                var SelectedQuote = GetQuote(selectedQuoteValue);
                var SelectedDelimiter = GetDelimiter(DelimiterComboBox.SelectedValue as string);
                var confirmationWindow = new Components.ConfirmationWindow(Localizer.Localized("Custom_quote_dots"),
                    (isCancel, result) =>
                    {
                        if (!isCancel && result.Length > 0)
                        {
                            var char1 = result[0];
                            if (char1 != SelectedQuote && char1.ToString() != SelectedDelimiter)
                            {
                                if (QuoteComboBox.ItemsSource is List<object> quotes)
                                {
                                    var newQuotes = new List<object>();
                                    newQuotes.AddRange(quotes);
                                    newQuotes.Add(new CsvImportOption(char1.ToString(), char1.ToString()));
                                    QuoteComboBox.ItemsSource = newQuotes;
                                    QuoteComboBox.SelectedValue = char1.ToString();
                                }
                                return;
                            }
                        }
                        // Reached on cancel, empty input, or a clash with the previous quote or
                        // the current delimiter. Restoring the previous value reloads the preview
                        // through this handler.
                        QuoteComboBox.SelectedValue = selectedQuoteValue;
                    })
                {
                    Owner = this
                };
                confirmationWindow.SetupConfirmationData(Localizer.Localized("Custom_quote"), Localizer.Localized("Please_enter_custom_quote"), Localizer.Localized("Cancel"), Localizer.Localized("Ok"));
                confirmationWindow.ShowDialog();
                return;
            }
            LoadCSV();
        }
    }

    /// <summary>
    /// Any other value, including null, is reported as an error and falls back to a comma, so
    /// callers get a usable delimiter.
    /// </summary>
    private string GetDelimiter(string? value)
    {
        if (value != null && !string.IsNullOrEmpty(value))
        {
            if (value.Length == 1)
                return value;
            if (value == "Tab")
                return "\t";
        }
        ProgressBar.ReportError(string.Format(Localizer.Localized("Invalid_delimiter"), value), Localizer.Localized("Error"));
        return ",";
    }

    /// <summary>
    /// Extracts the stored value from a removed combo item. Separators and unknown items yield
    /// null, so the caller's default applies.
    /// </summary>
    private static string? GetCsvImportOptionValue(object? item)
    {
        return item switch
        {
            CsvImportOption option => option.Value,
            string value => value,
            _ => null
        };
    }

    /// <summary>
    /// Any other value is reported as an error and falls back to the double-quote character.
    /// </summary>
    private char GetQuote(string? value)
    {
        if (value != null && !string.IsNullOrEmpty(value))
        {
            if (value.Length == 1)
                return value[0];
            if (value == "Space")
                return ' ';
        }
        ProgressBar.ReportError(string.Format(Localizer.Localized("Invalid_quote"), value), Localizer.Localized("Error"));
        return '"';
    }

    private void EncodingChanged(object? sender, SelectionChangedEventArgs e)
    {
        LoadCSV();
    }
    #region Table Changed
    /// <summary>
    /// Choosing the placeholder sets Item to null and queues nothing. A real table has its columns
    /// fetched on the database queue, then the preview reloads, and the reload re-renders the
    /// headers against those columns.
    /// </summary>
    private void TableChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender == ItemComboBox)
        {
            if (ItemComboBox.SelectedValue is ComboBoxSQLItem selectedItem)
            {
                Item = selectedItem.Item;
                DatabaseSv.Queue.Enqueue(() =>
                {
                    if (Item != null)
                    {
                        var query = DatabaseSv.FetchRowQuery(Item, 1);
                        var res = DatabaseSv.ExecuteQuery(query);
                        ResColumns = res.Columns.Where(column => DatabaseSv.database?.Driver() != SQLDriver.Oracle || column.Name != "ROWID".ToString()).ToList();
                        Dispatcher.Invoke(() =>
                        {
                            LoadCSV();
                        });
                    }
                });
            }
        }
    }
    #endregion

    /// <summary>
    /// Switching between create-table mode and an existing table disables the table picker as
    /// needed, swaps the matching modes, and reloads the preview so the headers offer the right
    /// choices.
    /// </summary>
    private void CreateNewTableChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox)
        {
            ItemComboBox.IsEnabled = !(CreateTableCheckBox.IsChecked ?? false);
            BuildMatchingSource();
            LoadCSV();
        }
    }

    private void FirstLineHeaderChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox)
        {
            LoadCSV();
        }
    }

    #region Import
    /// <summary>
    /// Reads every setting on the UI thread first, then waits for the progress window to start the
    /// transfer. A false result aborts before any state changes.
    /// </summary>
    private async void ImportCSV()
    {
        var Encoding = (EncodingComboBox.SelectedValue as TextEncoding)?.Encoding ?? global::System.Text.Encoding.UTF8;
        var Quote = GetQuote(QuoteComboBox.SelectedValue as string);
        var Delimiter = GetDelimiter(DelimiterComboBox.SelectedValue as string);
        var IsHeaderFirstLine = FirstLineHeaderCheckBox.IsChecked ?? false;
        if (!await ProgressBar.BeginTransferAsync(this, true, "", false, System.IO.Path.GetFileName(FilePath)))
            return;
        // All later queries, including CreateTable and ImportRows, go through the progress
        // window's working database.
        DatabaseSv = ProgressBar.WorkingDatabase;
        ProgressPoint = 0;
        ProgressBar.IsCancel = false;
        ProgressBar.ProgressBar.Maximum = FileSize;
        ProgressBar.Total = FileSize;
        ProgressBar.FileName.Content = FileName;
        ProgressBar.ProgressTitle.Content = GetProgressTitle(FileSize);
        ProgressBar.ProgressBar.Value = ProgressPoint;
        // Snapshots the header choices so the background reader does not read the controls.
        ComboBoxIndices.Clear();
        foreach (var child in HeaderGrid.Children)
        {
            if (child is ComboBox comboBox)
            {
                ComboBoxIndices.Add(comboBox.SelectedIndex);
            }
        }
        if (CreateTableCheckBox.IsChecked == true)
        {
            // CreateTable queues the create statement. The closure below is queued after it, so it
            // sees the result of that statement.
            Item = CreateTable();
            DatabaseSv.Queue.Enqueue(() =>
            {
                // IsCancel here means either the create statement failed, in which case
                // CreateTable set the flag, or the user cancelled.
                if (ProgressBar.IsCancel)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Hide();
                        ProgressBar.ReportError(Localizer.Localized("Create_table_failed"), Localizer.Localized("Error"));
                        Dismiss();
                    });
                    return;
                }
                var query = DatabaseSv.FetchRowQuery(Item, 1);
                var res = DatabaseSv.ExecuteQuery(query);
                ResColumns = res.Columns.Where(column => DatabaseSv.database?.Driver() != SQLDriver.Oracle || column.Name != "ROWID".ToString()).ToList();
                // Every column that has a type chosen must exist in the new table, so a count
                // mismatch aborts. For example, three CSV columns with one set to "do not import"
                // need exactly two table columns.
                if (ResColumns.Count != ComboBoxIndices.FindAll(o => o != 0).Count)
                {
                    ProgressBar.IsCancel = true;
                    ProgressBar.ReportError(Localizer.Localized("Create_table_failed"), Localizer.Localized("Error"));
                    Dismiss();
                    return;
                }
                // Rewrites each kept entry from a type position into a column position by matching
                // names case-insensitively. For example, a CSV column "Name" matched to created
                // column index 1 becomes 3. Under Oracle, the position in the filtered ResColumns
                // list is used instead of column.Index.
                for (var i = 0; i < TableData.ResColumns.Count; i++)
                {
                    if (ComboBoxIndices[i] != 0)
                    {
                        var column = ResColumns.Find(e => e.Name.ToLower() == TableData.ResColumns[i].Name.ToLower());
                        if (column == null)
                        {
                            ProgressBar.IsCancel = true;
                            ProgressBar.ReportError(Localizer.Localized("Map_column_table_failed"), Localizer.Localized("Error"));
                            Dismiss();
                            return;
                        }
                        ComboBoxIndices[i] = (DatabaseSv.database?.Driver() == SQLDriver.Oracle ? ResColumns.IndexOf(column) : column.Index) + 2;
                    }
                }
                Task.Run(() => StreamReading(Encoding, Quote, Delimiter, IsHeaderFirstLine, ResColumns));
            });
        }
        else
        {
            // Existing-table path: a table must be selected, and StartImporting checks this
            // earlier.
            if (Item == null)
                return;
            // If ResColumns was never fetched, an empty list is passed; every mapping is then out
            // of range and no column is selected.
            Task.Run(() => StreamReading(Encoding, Quote, Delimiter, IsHeaderFirstLine, ResColumns ?? new List<ColumnInterface>()));
        }
        // Hides the window while the import runs. Dismiss closes both windows when it finishes or
        // fails.
        Hide();
    }

    /// <summary>
    /// Reads the whole file on a background thread, turns each record into a list of mapped values,
    /// and feeds AppendData. At the end it checks whether the decoded byte count reaches the file
    /// size.
    /// </summary>
    private void StreamReading(System.Text.Encoding encoding, char Quote, string Delimiter, bool IsHeaderFirstLine, List<ColumnInterface> ResColumns)
    {
        ByteCountingStreamReader? stream = null;
        try
        {
            // A counting reader is used so the bytes actually decoded can be compared with
            // FileSize at the end.
            stream = new ByteCountingStreamReader(FilePath, encoding);
        }
        catch (Exception e)
        {
            ProgressBar.ReportError(e.Message, "Error");
            return;
        }
        if (stream == null)
            return;
        using var csvReader = new CsvReader(stream, new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture) {
        HasHeaderRecord = IsHeaderFirstLine,
        Delimiter = Delimiter,
        Quote = Quote,
        BadDataFound = ctx => { } });
        // Parallel lists: matchedRecordIndices[k] is the CSV field position that feeds
        // SelectedColumns[k]. For example, indices [3, 0, 2] map field 0 to ResColumns[1] and
        // field 2 to ResColumns[0].
        var matchedRecordIndices = new List<int>();
        var selectedComboBoxIndices = ComboBoxIndices.ToList();
        SelectedColumns.Clear();
        for (var i = 0; i < selectedComboBoxIndices.Count; i++)
        {
            var comboBoxIndex = selectedComboBoxIndices[i];
            if (comboBoxIndex == 0)
                continue;
            var resColumnIndex = comboBoxIndex - 2;
            // Indices that fall outside the table's columns are skipped, along with their CSV
            // fields.
            if (resColumnIndex < 0 || resColumnIndex >= ResColumns.Count)
                continue;
            matchedRecordIndices.Add(i);
            SelectedColumns.Add(ResColumns[resColumnIndex]);
        }
        // Consumes the header record and counts its bytes toward progress so it is not imported.
        if (csvReader.Configuration.HasHeaderRecord && csvReader.Read() && csvReader.ReadHeader())
        {
            var byteCount = encoding.GetByteCount(csvReader.Parser.RawRecord);
            ProgressPoint += byteCount;
            ProgressBar.Dispatcher.Invoke(() =>
            {
                ProgressBar.ProgressTitle.Content = GetProgressTitle(0);
            });
        }
        while (csvReader.Read())
        {
            // The cancel flag is checked before each record. On cancel, closing is queued behind
            // any pending work.
            if (ProgressBar.IsCancel)
            {
                csvReader.Dispose();
                DatabaseSv.Queue.Enqueue(() => Dismiss());
                return;
            }
            // The record's size is estimated by re-encoding its raw text. This size drives the
            // batch byte limit and the progress bar.
            var byteCount = encoding.GetByteCount(csvReader.Parser.RawRecord);
            var row = new List<string>();
            foreach (var recordIndex in matchedRecordIndices)
            {
                if (csvReader.Parser.Record != null && recordIndex >= 0 && recordIndex < csvReader.Parser.Record.Length)
                {
                    var record = csvReader.Parser.Record[recordIndex];
                    // Unlike the preview, blank cells stay as empty strings. Only a
                    // case-insensitive NULL becomes a null value, and fields missing from a short
                    // record are null as well.
                    if (record.ToUpper() == "NULL")
                        row.Add(null);
                    else
                        row.Add(record.Trim(Quote));
                }
                else
                {
                    row.Add(null);
                }
            }
            AppendData(false, row, byteCount, false);
        }
        // CurrentEncoding is used because the reader can switch encodings when it detects a byte
        // order mark.
        var encoding2 = stream.CurrentEncoding;
        var byteCount2 = stream.ByteCount;
        csvReader.Dispose();
        // The reader skips a byte order mark, so its length is added back. For example, a
        // 1,000-byte UTF-8 file with a mark decodes 997 bytes, and 997 + 3 equals the file size,
        // so the file is not reported as truncated.
        TotalSize = byteCount2 + GetSkippedPreambleLength(encoding2);
        var truncated = Math.Floor(TotalSize) != Math.Floor(FileSize);
        // A final call with finished set flushes the remaining rows and queues the closing step.
        AppendData(true, null, 0, truncated);
    }

    /// <summary>
    /// Returns the preamble length only if the file really starts with those bytes. A file without
    /// them, or any read error, counts as zero.
    /// </summary>
    private int GetSkippedPreambleLength(System.Text.Encoding readEncoding)
    {
        var preamble = readEncoding.GetPreamble();
        if (preamble.Length == 0)
            return 0;
        try
        {
            using var fileStream = File.OpenRead(FilePath);
            var buffer = new byte[preamble.Length];
            return fileStream.Read(buffer, 0, buffer.Length) == buffer.Length && new ReadOnlySpan<byte>(buffer).SequenceEqual(preamble) ? preamble.Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Counts bytes by re-encoding each block of characters returned through this Read overload.
    /// Only reads that go through this overload add to ByteCount.
    /// </summary>
    private sealed class ByteCountingStreamReader : StreamReader
    {
        private readonly System.Text.Encoding CountEncoding;
        /// <summary>
        /// A stateful encoder carries partial characters across calls, so a surrogate pair split
        /// between two blocks is counted once and correctly.
        /// </summary>
        private readonly Encoder CountEncoder;
        /// <summary>
        /// A scratch buffer that is reused across reads and grown only when a block needs more
        /// space.
        /// </summary>
        private byte[] EncodedBytes = [];

        internal long ByteCount { get; private set; }

        internal ByteCountingStreamReader(string path, System.Text.Encoding encoding) : base(path, encoding)
        {
            CountEncoding = encoding;
            CountEncoder = encoding.GetEncoder();
        }

        public override int Read(char[] buffer, int index, int count)
        {
            var charsRead = base.Read(buffer, index, count);
            var maxByteCount = CountEncoding.GetMaxByteCount(charsRead);
            if (EncodedBytes.Length < maxByteCount)
                EncodedBytes = new byte[maxByteCount];
            // The encoder is flushed on the zero-length read at the end of the file, so any
            // character it held back is counted.
            ByteCount += CountEncoder.GetBytes(buffer, index, charsRead, EncodedBytes, 0, charsRead == 0);
            return charsRead;
        }
    }


    /// <summary>
    /// Collects rows until a batch holds 500 rows or adding the next row would reach MaxChunkSize
    /// bytes; a row is always accepted into an empty batch. For example, with 300,000-byte rows the
    /// first three fill 900,000 bytes, and the fourth would make 1,200,000, so the three are sent
    /// and the fourth starts the next batch.
    /// </summary>
    private void AppendData(bool finished, List<string>? row, double size, bool truncated = false)
    {
        if (row != null && BufferRows.Count < 500 && (BufferRows.Count == 0 || ChunkSize + size < MaxChunkSize) && !finished)
        {
            BufferRows.Add(row);
            SizeBuffer.Add(size);
            ChunkSize += size;
        }
        else
        {
            // Back-pressure: once more than 10 closures are pending, the reader sleeps until the
            // queue drops to 5 or the import is cancelled.
            if (DatabaseSv.Queue.Count > 10)
            {
                while (DatabaseSv.Queue.Count > 5 && !ProgressBar.IsCancel)
                {
                    Thread.Sleep(100);
                }
            }
            // ImportRows receives copies because these buffers are cleared and reused, while its
            // queued closure still reads the sizes later.
            if (ChunkSize > 0)
            {
                var rows = new List<List<string>>();
                var sizes = new List<double>();
                rows.AddRange(BufferRows);
                sizes.AddRange(SizeBuffer);
                BufferRows.Clear();
                SizeBuffer.Clear();
                ImportRows(rows, sizes);
            }
            // The row that triggered the flush starts the next batch, so ChunkSize restarts at its
            // size.
            if (row != null)
            {
                BufferRows.Add(row);
                SizeBuffer.Add(size);
                ChunkSize = size;
            }
        }
        if (finished)
        {
            // Sends any rows still buffered, unless the import has been cancelled.
            if (BufferRows.Count > 0 && !ProgressBar.IsCancel)
                ImportRows(BufferRows, SizeBuffer);
            // Queued after all batches, so it runs last: it reports a truncated file if needed and
            // then closes both windows.
            DatabaseSv.Queue.Enqueue(() =>
            {
                if (truncated && !ProgressBar.IsCancel)
                {
                    ProgressBar.ReportError(Localizer.Localized("Csv_file_truncated_unexpectedly"), Localizer.Localized("Error"));
                }
                Dismiss();
            });
        }
    }


    /// <summary>
    /// Chooses a name that is unused in the target schema by adding a suffix. For example, if
    /// "sales" exists, it tries sales_1, then sales_2. Each kept CSV column becomes a structure row
    /// with its name and the type shown in its header box.
    /// </summary>
    private SQLItem CreateTable()
    {
        var ItemName = FileName;
        var suffix = 0;
        while (DatabaseSv.Tables.Find(x =>
        {
            return x.Schema == Schema && x.Name.Equals(ItemName);
        }) != null)
        {
            suffix++;
            ItemName = $"{FileName}_{suffix}";
        }
        // WillInsert marks the item for insert-query generation; the table itself is created by
        // the queued statement below.
        var item = new SQLItem("", Schema, ItemName, "table", DatabaseSv.database) { WillInsert = true };
        for (var i = 0; i < ComboBoxIndices.Count; i++)
        {
            if (ComboBoxIndices[i] != 0)
            {
                var columnName = TableData.ResColumns[i].Name;
                var row = item.AddEmptyRow(RowType.Structure, new List<ColumnInterface>(), new List<string>(), false);
                // HeaderGrid.Children[i] is the i-th column's combo box, because RenderHeader adds
                // only combo boxes and adds them in column order. Its Text is the displayed type
                // name.
                var type = (HeaderGrid.Children[i] as ComboBox)?.Text ?? DatabaseSv.database?.DefaultDataType() ?? "TEXT";
                row.Add("column_name", 0, 25, DataType.PG_text);
                row.Add("data_type", 1, 25, DataType.PG_text);
                row.Update(columnName, 0);
                row.Update(type, 1);
            }
        }
        var queries = DatabaseHelper.GenerateInsertItemQueries(item);
        // The generated statements are joined into one command string and run in a single call.
        var query = string.Join("", queries);
        DatabaseSv.Queue.Enqueue(() =>
        {
            // On failure, IsCancel is set so the follow-up closure queued by ImportCSV aborts.
            var res = DatabaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));
            if (res != null && res.Status == QueryResultInterface.STATUS.ERROR)
            {
                ProgressBar.IsCancel = true;
                ProgressBar.ReportError(res.Message, Localizer.Localized("Error"), new AlertOption() { DatabaseSv = DatabaseSv });
                Dismiss();
            }
        });
        return item;
    }

    /// <summary>
    /// The SQL is built immediately on the calling thread from the current SelectedColumns and
    /// OnDuplicate, and only its execution is queued.
    /// </summary>
    private void ImportRows(List<List<string>> rows, List<double> sizes)
    {
        if (rows.Count == 0 || Item == null)
            return;
        var queries = DatabaseHelper.GetSQLQuery(DatabaseSv, Item, rows, SelectedColumns, OnDuplicate);
        DatabaseSv.Queue.Enqueue(() =>
        {
            if (ProgressBar.IsCancel) return;
            foreach (var query in queries)
            {
                // Under Oracle each statement runs through ProcessWithTransaction; other drivers
                // execute it directly.
                var res = DatabaseSv.database?.Driver() == SQLDriver.Oracle
                    ? DatabaseSv.ProcessWithTransaction(new[] { new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command) }).Item2
                    : DatabaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));
                // The first result that is not OK cancels the whole import, reports the message
                // and closes the windows.
                if (res != null && res.Status != QueryResultInterface.STATUS.OK)
                {
                    ProgressBar.IsCancel = true;
                    ProgressBar.ReportError(res.Message, Localizer.Localized("Error"), new AlertOption() { DatabaseSv = DatabaseSv });
                    Dismiss();
                    return;
                }
            }
            // Progress advances only after every statement in the batch has succeeded.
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
    /// Formats progress as "done/total", both as size strings built from byte counts.
    /// </summary>
    private string GetProgressTitle(double progress)
    {
        return $"{SystemService.GetFormattedSizeString((long)progress)}/{SystemService.GetFormattedSizeString((long)FileSize)}";
    }

    /// <summary>
    /// Depth-first search of the visual tree. It does not descend into an element that already
    /// matches T.
    /// </summary>
    private IList<T> FindChildren<T>(DependencyObject element) where T : FrameworkElement
    {
        var list = new List<T>();
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            if (VisualTreeHelper.GetChild(element, i) is FrameworkElement child)
            {
                if (child is T t)
                    list.Add(t);
                else
                    list.AddRange(FindChildren<T>(child));
            }
        }
        return list;
    }

    /// <summary>
    /// Walks up the visual tree and returns the nearest ancestor of type T. It returns null at the
    /// root or when the parent is not a FrameworkElement.
    /// </summary>
    private T? FindParent<T>(DependencyObject element) where T : FrameworkElement
    {
        if (element == null)
            return default;
        if (VisualTreeHelper.GetParent(element) is FrameworkElement parent)
        {
            if (parent is T t)
                return t;

            return FindParent<T>(parent);
        }
        return null;
    }

    #endregion
    #region Importer Actions

    private void Close(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Requires a selected table unless a new one is being created, then passes the action through
    /// SafeMode.Validate; a false result cancels the import.
    /// </summary>
    private void StartImporting(object sender, RoutedEventArgs e)
    {
        if (CreateTableCheckBox.IsChecked != true && Item == null)
        {
            ProgressBar.ReportError(Localizer.Localized("No_table_selected"), Localizer.Localized("Error"));
            return;
        }
        if (!SafeMode.Validate("-- " + Localizer.Localized("Import_csv"), DatabaseSv, this))
            return;
        ImportCSV();
    }

    /// <summary>
    /// Uses the window's dispatcher so it can be called from the reader thread or from queued
    /// database work.
    /// </summary>
    private void Dismiss()
    {
        Dispatcher.Invoke(() =>
        {
            ProgressBar.Close();
            Close();
        });
    }

    #endregion
    /// <summary>
    /// Create-table mode offers the two type-mapping choices; otherwise the five column-matching
    /// modes are shown. Index 0 is selected in both cases.
    /// </summary>
    private void BuildMatchingSource()
    {
        MatchingSource.Clear();
        if(CreateTableCheckBox.IsChecked ?? false){
            MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem(){Tag = AUTO_DETECT_COLUMNS_DATA_TYPE_TAG},"Auto_detect_Columns_data_type"));
            MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem(){Tag = CREATE_TABLE_WITH_ALL_TEXT_COLUMNS_TAG},"Create_table_with_all_text_Columns"));
        }else{
            MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem(){Tag = MATCH_COLUMNS_BY_NAME_AND_ORDER_TAG},"Match_Columns_by_Name_and_Order"));
            MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem(){Tag = MATCH_COLUMNS_BY_NAME_AND_ORDER_CASE_INSENSITIVE_TAG},"Match_Columns_by_Name_and_Order_Case_insensitive"));
            MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem(){Tag = MATCH_COLUMNS_BY_NAME_TAG},"Match_Columns_by_Name"));
            MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem(){Tag = MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG},"Match_Columns_by_Name_Case_insensitive"));
            MatchingSource.Add(Localizer.SetLocalizedContent(new ComboBoxItem(){Tag = MATCH_COLUMNS_BY_ORDER_TAG},"Match_Columns_by_Order"));
        }
        // Once handlers are attached, this selection fires MatchColumnsChanged, which re-renders
        // the header boxes.
        MatchColumnCbb.SelectedIndex = 0;
    }

    private void MatchColumnsChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            if(comboBox.SelectedItem is ComboBoxItem selectedItem){
                var selectedIndex = 0;
                // An item without an int tag is treated as tag 0.
                if (selectedItem.Tag is int tag)
                {
                    selectedIndex = tag;
                }
                switch (selectedIndex)
                {
                    case MATCH_COLUMNS_BY_NAME_AND_ORDER_TAG:
                    case MATCH_COLUMNS_BY_NAME_AND_ORDER_CASE_INSENSITIVE_TAG:
                    case MATCH_COLUMNS_BY_NAME_TAG:
                    case MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG:
                    case MATCH_COLUMNS_BY_ORDER_TAG:
                        MatchColumns = selectedIndex;
                        break;
                    case AUTO_DETECT_COLUMNS_DATA_TYPE_TAG:
                        MapType = AUTO_DETECT_MAP_TYPE;
                        break;
                    case CREATE_TABLE_WITH_ALL_TEXT_COLUMNS_TAG:
                        MapType = ALL_TEXT_MAP_TYPE;
                        break;
                }
                RenderHeader();
            }
        }
    }

    /// <summary>
    /// Create-table mode reports every CSV column in both count slots. Otherwise it counts boxes
    /// with an index above 0, meaning boxes not set to "do not import".
    /// </summary>
    private void UpdateCSVMatchingColumnResult()
    {
        if (CreateTableCheckBox.IsChecked ?? false)
        {
           MatchColumnTextBlock.Text = string.Format(Localizer.Localized("CSV_0_columns_import_1_columns"), TableData.ResColumns.Count, TableData.ResColumns.Count);
           return;
        }
        if (Item != null && ResColumns != null)
        {
            var counter = 0;
            foreach (var child in HeaderGrid.Children)
            {
                if(child is ComboBox cbb) {
                    if(cbb.SelectedIndex > 0)
                        counter += 1;
                }
            }
            MatchColumnTextBlock.Text = string.Format(Localizer.Localized("CSV_0_columns_table_1_columns_matched_2_columns"), TableData.ResColumns.Count, ResColumns.Count, counter);
        }
        else
        {
            MatchColumnTextBlock.Text = "...";
        }
    }

    private void ColumnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateCSVMatchingColumnResult();
    }

    /// <summary>
    /// Returns the table column name to preselect for CSV column i, or an empty string. The order
    /// modes compare with ResColumns[i] at the same position: for CSV "Id","name" against table
    /// "id","name", the case-sensitive mode gives "" and "name", and the case-insensitive mode
    /// gives "id" and "name". The name modes search all table columns, and the by-order mode takes
    /// ResColumns[i] without any name check.
    /// </summary>
    private string GetMatchedColumnNameAt(int i, HashSet<string> matchedColumnNames)
    {
        // True only for the two name-only modes, which do not depend on position.
        var allowDuplicateSelection = MatchColumns == MATCH_COLUMNS_BY_NAME_TAG
            || MatchColumns == MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG;
        // The position-based modes stop at the end of the table's columns, so extra CSV columns
        // get no match.
        if (Item == null || ResColumns == null || (!allowDuplicateSelection && i >= ResColumns.Count))
            return string.Empty;
        var value = allowDuplicateSelection ? string.Empty : ResColumns[i].Name;
        var names = ResColumns.Select(o=>o.Name);
        if (MatchColumns == MATCH_COLUMNS_BY_NAME_AND_ORDER_TAG)
        {
            if (TableData.ResColumns[i].Name == ResColumns[i].Name)
                value = ResColumns[i].Name;
            else
                value = string.Empty;
        }
        if (MatchColumns == MATCH_COLUMNS_BY_NAME_AND_ORDER_CASE_INSENSITIVE_TAG)
        {
            if (TableData.ResColumns[i].Name.ToLower() == ResColumns[i].Name.ToLower())
                value = ResColumns[i].Name;
            else
                value = string.Empty;
        }
        if (MatchColumns == MATCH_COLUMNS_BY_NAME_TAG)
        {
            if (names.Contains(TableData.ResColumns[i].Name))
                value = TableData.ResColumns[i].Name;
            else
                value = string.Empty;
        }
        if (MatchColumns == MATCH_COLUMNS_BY_NAME_CASE_INSENSITIVE_TAG)
        {
            value = string.Empty;
            foreach (var name in names)
            {
                if (name.ToLower() == TableData.ResColumns[i].Name.ToLower())
                {
                    value = name;
                    break;
                }
            }
        }
        // In the two name-only modes each table column can be claimed once, and the first CSV
        // column wins. For example, CSV columns "ID" and "id" in the case-insensitive mode both
        // find "id", so the second gets an empty result.
        if (allowDuplicateSelection && !string.IsNullOrEmpty(value) && !matchedColumnNames.Add(value))
            value = string.Empty;
        return value;
    }

    /// <summary>
    /// Guesses a type for a new column from its value in the first preview row only. With no rows
    /// or no database, the default type, or "TEXT", is used.
    /// </summary>
    private string AutoMapType(ColumnInterface column, List<RowInterface> rows)
    {
        if (rows.Count == 0 || DatabaseSv.database == null)
            return DatabaseSv.database?.DefaultDataType() ?? "TEXT";
        var firstRow = rows[0];
        var driver = DatabaseSv.database.Driver();
        switch (MapType)
        {
            case 0:
                // A null raw value, such as a NULL cell, falls through to the driver's default
                // type.
                var value = firstRow.Raw(column.Index);
                if (value != null)
                {
                    // The checks run int, then float, then bool, then text, and the first one that
                    // accepts the value decides; the type name returned depends on the driver.
                    if (Utils.StringUtils.IsInt(value))
                    {
                        if (new List<SQLDriver>()
                           { SQLDriver.PostgreSQL, SQLDriver.Redshift, SQLDriver.Vertica }.Contains(driver))
                        {
                            return "int4";
                        }
                        else if (driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB || driver == SQLDriver.LibSQL || driver == SQLDriver.CloudflareD1)
                        {
                            return "integer";
                        }
                        return "int";
                    }
                    else if (Utils.StringUtils.IsDouble(value))
                        return "float";
                    else if (Utils.StringUtils.IsBool(value))
                    {
                        if (new List<SQLDriver>()
                            { SQLDriver.MariaDB, SQLDriver.MySQL, SQLDriver.MariaDB }.Contains(driver))
                        {
                            return "BOOLEAN";
                        }
                        if (driver == SQLDriver.MicrosoftSQLServer)
                        {
                            return "BIT";
                        }
                        if (driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB || driver == SQLDriver.LibSQL || driver == SQLDriver.CloudflareD1)
                        {
                            return "integer";
                        }
                        return "bool";
                    }
                    else
                    {
                        if (new List<SQLDriver>()
                            { SQLDriver.Cassandra, SQLDriver.MySQL, SQLDriver.MariaDB }.Contains(driver))
                        {
                            return "TEXT";
                        }
                        return "text";
                    }
                }
                break;
            // All-text mode ignores the data and returns "text".
            case 1:
                return "text";
        }
        return DatabaseSv.database.DefaultDataType();
    }

    /// <summary>
    /// Bound by the view; changes are announced through OnPropertyChanged because it is a plain
    /// auto-property.
    /// </summary>
    public Visibility InsertOptionVisibility { get; set; }

    /// <summary>
    /// Only MySQL and PostgreSQL get insert options. For other drivers the list is empty and the
    /// control is collapsed.
    /// </summary>
    private void BuildInsertOptionSource()
    {
        // The handler is detached while the list is rebuilt, so clearing the list and selecting
        // the default do not change OnDuplicate.
        InsertOptionCbb.SelectionChanged -= InsertOptionChanged;
        InsertOptionSource.Clear();
        // Build InsertOption Source for each driver
        if (DatabaseSv.database?.Driver() == SQLDriver.MySQL)
        {
            InsertOptionSource.Add(new ComboBoxItem() { Content = "STOP ON ERROR", DataContext = SQLOnDuplicate.ERROR });
            InsertOptionSource.Add(new ComboBoxItem() { Content = "REPLACE", DataContext = SQLOnDuplicate.REPLACE });
            InsertOptionSource.Add(new ComboBoxItem() { Content = "UPDATE ON DUPLICATE", DataContext = SQLOnDuplicate.UPDATE });
        }
        else if (DatabaseSv.database?.Driver() == SQLDriver.PostgreSQL)
        {
            InsertOptionSource.Add(new ComboBoxItem() { Content = "STOP ON ERROR", DataContext = SQLOnDuplicate.ERROR });
            InsertOptionSource.Add(new ComboBoxItem() { Content = "UPDATE ON DUPLICATE", DataContext = SQLOnDuplicate.UPDATE });
        }
        // Set default to ERROR and COMBOBOX SELECT TO ERROR, UPDATE VISIBILITY TO COLLASPED
        OnDuplicate = SQLOnDuplicate.ERROR;
        // With options present, the first one, STOP ON ERROR, is selected to match the ERROR
        // default.
        if (InsertOptionSource.Count > 0)
        {
            InsertOptionVisibility = Visibility.Visible;
            InsertOptionCbb.SelectedIndex = 0;
        }
        else
        {
            InsertOptionVisibility = Visibility.Collapsed;
        }
        InsertOptionCbb.SelectionChanged += InsertOptionChanged;
        OnPropertyChanged(nameof(InsertOptionVisibility));
    }

    /// <summary>
    /// Copies the SQLOnDuplicate value stored in the chosen item's DataContext into OnDuplicate,
    /// which ImportRows uses for each batch.
    /// </summary>
    private void InsertOptionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && comboBox == InsertOptionCbb)
        {
            if (comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                if (selectedItem.DataContext is SQLOnDuplicate onDuplicate)
                {
                    if (onDuplicate != OnDuplicate)
                    {
                        OnDuplicate = onDuplicate;
                    }
                }
            }
        }
    }
}
