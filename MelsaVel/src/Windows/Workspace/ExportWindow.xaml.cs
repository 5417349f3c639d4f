/*
 * Exports chosen database tables either as one CSV, JSON or Excel file per table in a chosen
 * folder, or as a single SQL dump file; a gzip-compressed SQL export is handed to a separate
 * runner instead. The window builds a tree of schema or database groups from the connection and
 * keeps each table's data, structure and drop choices as "schema.name" keys, so the choices
 * survive a rebuild of the tree. Starting an export counts rows, fixes the output paths and fills
 * a queue of items. Items are drained one at a time: rows stream in chunks from the database
 * service's queue into AppendData, are buffered against an adaptive threshold, and are formatted
 * into a serial text write queue or a bounded Excel write queue. The end of each table starts the
 * next one through CheckQueueAndExportContent, and the progress window's IsCancel flag is checked
 * at every stage and set on any write failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Utils;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class ExportWindow : Window, INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises change notifications for the bound properties ShowAllDatabases,
        /// SQLOptionsVisibility and SQLOptionsEnabled.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Progress window created in the constructor. Its IsCancel flag is the stop signal that
        /// every stage of the export reads, and its WorkingDatabase replaces DatabaseSv once a
        /// transfer begins.
        /// </summary>
        public readonly ProgressBarWindow ProgressBar;
        /// <summary>
        /// Reassigned in ExportItems to the progress window's working database, so all later
        /// queries in an export go through that service.
        /// </summary>
        public DatabaseService DatabaseSv;
        /// <summary>
        /// Below this count every schema or database is listed and the toggle is hidden. For
        /// example, 40 schemas are all shown, while with 250 schemas only the selected one is shown
        /// and the "Show All" checkbox appears.
        /// </summary>
        private readonly int MAXIMUM_DATABASES_TO_SHOW = 100;
        /// <summary>
        /// Serial queue for the text writer: opening, writing and closing StreamWritter run as
        /// queued actions. Writes therefore land in the order they were issued, even when the next
        /// table starts before the previous table's writes have finished.
        /// </summary>
        private readonly Threading.SerialQueue WriteQueue = new Threading.SerialQueue();
        /// <summary>
        /// Root items of the tree. It holds ExportGroup entries for schema or database layouts, or
        /// bare ExportItem entries when there is neither a database list nor a database name.
        /// </summary>
        public ObservableCollection<object> Groups { get; set; } = new ObservableCollection<object>();
        private Visibility sqlOptionsVisibility = Visibility.Collapsed;
        private bool sqlOptionsEnabled = true;
        private readonly List<SQLItem> InitialItems;
        /// <summary>
        /// Destination folder for the per-table formats, set by SelectFolder.
        /// </summary>
        private string FolderPath = "";
        /// <summary>
        /// Holds the SQL file chosen in SelectFile, then the path of whichever stream or Excel file
        /// is currently open. OpenFileStream compares against it to reuse a stream that is already
        /// open.
        /// </summary>
        private string FilePath = "";
        /// <summary>
        /// Current text output. It is created, written and closed inside WriteQueue actions and is
        /// null whenever no text file is open, in which case queued writes are skipped.
        /// </summary>
        private System.IO.StreamWriter StreamWritter = null;
        /// <summary>
        /// Workbook writer for the table currently being exported. It is replaced for each Excel
        /// item and disposed when that item completes or the window closes.
        /// </summary>
        private ExcelExportWriter ExcelWriter = null;
        /// <summary>
        /// Bounded queue, created with 6 in ExportItems, that serializes the Excel row writes and
        /// the per-table completion step.
        /// </summary>
        private ExportWriteQueue ExcelQueue = null;
        /// <summary>
        /// Rows gathered across AppendData chunks until a flush is due. It is copied and cleared
        /// before each write, so a queued write never sees later appends.
        /// </summary>
        private readonly List<RowInterface> BufferRows = new List<RowInterface>();
        /// <summary>
        /// Creation statements after the first one for each structure export. They are written
        /// after all data in the SQL file.
        /// </summary>
        private readonly List<String> PostDataStatements = new List<String>();
        /// <summary>
        /// Items still waiting to be exported. One item is dequeued per completion, so tables are
        /// processed strictly one after another.
        /// </summary>
        private Queue<ExportItem> ExportQueue = new Queue<ExportItem>();
        /// <summary>
        /// Output file path for each item, computed up front for the CSV, JSON and Excel formats.
        /// </summary>
        private readonly Dictionary<ExportItem, string> OutputPathMap = new Dictionary<ExportItem, string>();
        /// <summary>
        /// Paths already given out in the current export. It is passed to BuildUniquePath so that
        /// later tables see the names earlier tables have taken.
        /// </summary>
        private readonly HashSet<string> UsedOutputPaths = new HashSet<string>();

        /// <summary>
        /// The CSV and JSON options below are copied from the controls when the export starts, so
        /// changes made in the window during an export have no effect on it.
        /// </summary>
        private String SwapChar = "\"";
        private String NewLineChar = "\n";
        private String DelimiterChar = ",";
        private String DecimalChar = ".";
        private bool IsConvertNullToEmpty = true;
        private bool IsConvertLinebreakToSpace = false;
        private bool FirstLineIsHeader = false;
        /// <summary>
        /// Reset for each table. It decides whether a separator goes before the next row: a line
        /// break for CSV, a comma and line break for JSON, or a line break between SQL batches.
        /// </summary>
        private bool FirstRow = true;

        // Adaptive buffering parameters
        private int CurrentFlushThreshold = InitialFlushThreshold; // Dynamic threshold: 1K to 100K
        /// <summary>
        /// Moving estimate that drives CurrentFlushThreshold as TargetBufferBytes divided by bytes
        /// per row, clamped to the range 1,000 to 100,000. For example, 500 bytes gives 40,000
        /// rows, 20,000 bytes gives 1,000, and 100 bytes gives 200,000, which is capped at 100,000.
        /// </summary>
        private long EstimatedBytesPerRow = 500; // Rough estimate that adapts
        private const int TargetBufferBytes = 20_000_000; // Target ~20MB thresh
        private const int MinFlushThreshold = 1000;
        private const int MaxFlushThreshold = 100000;
        private const int InitialFlushThreshold = 10000;
        /// <summary>
        /// A non-empty buffer is flushed once this many seconds have passed since the last flush,
        /// even below the threshold, so slow queries still show progress.
        /// </summary>
        private const double MaxWaitSeconds = 2.0; // Max 2 seconds wait
        private DateTime LastFlushTime = DateTime.MinValue;

        /// <summary>
        /// Serial queue that rebuilds the tree off the UI thread, one rebuild at a time, so
        /// overlapping reloads cannot interleave.
        /// </summary>
        private Threading.SerialQueue RenderQueue = new Threading.SerialQueue();

        private bool showAllDatabases = false;
        /// <summary>
        /// Chooses between listing every schema or database and listing only the current one;
        /// toggling the checkbox reloads the tree.
        /// </summary>
        public bool ShowAllDatabases
        {
            get => showAllDatabases;
            set
            {
                showAllDatabases = value;
                OnPropertyChanged("ShowAllDatabases");
            }
        }

        /// <summary>
        /// Format chosen when the export starts. Every later stage switches on this field rather
        /// than on the selected tab.
        /// </summary>
        private ExportType ExportType;
        /// <summary>
        /// Running count of rows handed to the text writers, used as the progress value. For Excel
        /// it is set from ExcelWrittenRows after each batch is written.
        /// </summary>
        private int Count = 0;
        private int ExcelWrittenRows = 0;
        private int LastProgressValue = 0;
        /// <summary>
        /// UpdateProgressThrottled pushes a new value once it has advanced by 5,000 rows or 250 ms
        /// have passed since the last push.
        /// </summary>
        private const int ProgressUpdateInterval = 5000;
        private const int ProgressUpdateIntervalMs = 250;
        private DateTime LastProgressUpdateTime = DateTime.MinValue;

        /// <summary>
        /// Set to Visible only while the SQL tab (index 2) is selected; see the tab handler in the
        /// constructor.
        /// </summary>
        public Visibility SQLOptionsVisibility
        {
            get => sqlOptionsVisibility;
            set
            {
                sqlOptionsVisibility = value;
                OnPropertyChanged("SQLOptionsVisibility");
            }
        }

        /// <summary>
        /// Follows the driver's SupportSQLExportOptions, set in LoadSetting.
        /// </summary>
        public bool SQLOptionsEnabled
        {
            get => sqlOptionsEnabled;
            set
            {
                sqlOptionsEnabled = value;
                OnPropertyChanged("SQLOptionsEnabled");
            }
        }

        /// <summary>
        /// Table keys whose structure, drop and data boxes are ticked. ExportItems are recreated on
        /// every tree rebuild or group load, so these sets carry the ticks across rebuilds.
        /// </summary>
        private HashSet<string> IncludeStructureKeys = new HashSet<string>();
        private HashSet<string> IncludeDropKeys = new HashSet<string>();
        private HashSet<string> IncludeDataKeys = new HashSet<string>();

        /// <summary>
        /// Takes the connection and the tables preselected by the caller. Those tables start with
        /// data, structure and drop all ticked.
        /// </summary>
        public ExportWindow(DatabaseService databaseSv, List<SQLItem> initial)
        {
            DatabaseSv = databaseSv;
            InitialItems = initial;

            // Set up before InitializeComponent because the progress window's cancel handler and
            // controls must exist before any export can start.
            ProgressBar = new ProgressBarWindow(databaseSv);
            ProgressBar.InitializeComponent();

            ProgressBar.ProgressBar.Minimum = 0;
            ProgressBar.FileName.Content = "";
            ProgressBar.Cancel += ProgressBarCancelHandler;

            // Lazy projection that is enumerated three times, once per set. For example, a table
            // "users" in schema "public" becomes the key "public.users".
            var initialKeys = initial.Select((o) => o.Schema + "." + o.Name);
            IncludeDataKeys.AddRange(initialKeys);
            IncludeStructureKeys.AddRange(initialKeys);
            IncludeDropKeys.AddRange(initialKeys);

            InitializeComponent();

            // A single preselected table names the file after that table; otherwise the name comes
            // from the database and the first item's schema (null when the list is empty).
            FileNameControl.ConfigureForExport(
                initial.Count == 1
                    ? ExportFileNameContext.ForTable(databaseSv, initial[0].Name, initial[0].Schema)
                    : ExportFileNameContext.ForDatabase(
                        databaseSv,
                        databaseSv.DatabaseName,
                        initial.FirstOrDefault()?.Schema
                        )
                );

            // LoadSetting runs before the tree is built. DetermineToLoadAllDatabases must run
            // before LoadTreeViewAsync because the render reads ShowAllDatabases.
            LoadSetting();
            LoadTheme();
            DetermineToLoadAllDatabases();
            LoadTreeViewAsync();

            ExportTabView.SelectionChanged += (o, e) =>
            {
                // Index 2 is the SQL tab, matching GetExportType.
                if (ExportTabView.SelectedIndex == 2)
                {
                    SQLOptionsVisibility = Visibility.Visible;
                }
                else
                {
                    SQLOptionsVisibility = Visibility.Collapsed;
                }
            };

            Loaded += (o, e) =>
            {
                // The tree's ScrollViewer exists only after layout, so it is looked up on Loaded.
                // If none is found, the margin stays as declared.
                var treeViewScroller = ItemsTree.VisualDownwardSearch<ScrollViewer>();
                if (treeViewScroller == null) return;

                treeViewScroller.LayoutUpdated += (a, b) =>
                {
                    // Moves SystaxTblContainer's right margin between 26 and 6 as the tree's
                    // vertical scrollbar appears or disappears.
                    if (treeViewScroller.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                    {
                        SystaxTblContainer.Margin = new Thickness(0, 0, 26, 0);
                    }
                    else
                    {
                        SystaxTblContainer.Margin = new Thickness(0, 0, 6, 0);
                    }
                };
            };
        }

        /// <summary>
        /// Cancelling stops the Excel queue directly. The text formats notice cancellation through
        /// ProgressBar.IsCancel.
        /// </summary>
        private void ProgressBarCancelHandler(object sender, System.EventArgs e)
        {
            ExcelQueue?.Cancel();
        }

        /// <summary>
        /// Cancels the Excel queue right away but queues the disposal on WriteQueue, so pending
        /// text writes finish before the stream is closed. ExcelQueue is captured first because the
        /// field can be replaced before the action runs. The writer is aborted before disposal only
        /// when the user cancelled.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ExcelQueue?.Cancel();
            var queueToDispose = ExcelQueue;
            WriteQueue.Enqueue(() =>
            {
                queueToDispose?.Dispose();
                if (ProgressBar.IsCancel)
                {
                    ExcelWriter?.Abort();
                }
                ExcelWriter?.Dispose();
                ExcelWriter = null;
                StreamWritter?.Close();
                StreamWritter = null;
            });
            ProgressBar.Close();
            base.OnClosed(e);
        }

        /// <summary>
        /// Example: with the last pushed value at 10,000 and under 250 ms elapsed, 14,999 is
        /// skipped and 15,000 is shown.
        /// </summary>
        private void UpdateProgressThrottled(int value)
        {
            var now = DateTime.UtcNow;
            if (value - LastProgressValue >= ProgressUpdateInterval
                || (now - LastProgressUpdateTime).TotalMilliseconds >= ProgressUpdateIntervalMs)
            {
                LastProgressValue = value;
                LastProgressUpdateTime = now;
                ProgressBar.UpdateProgress(value);
            }
        }

        /// <summary>
        /// Called at the start of each table. LastProgressValue = Count measures throttling from
        /// this table's first row, and MinValue forces the next throttled update to show.
        /// </summary>
        private void ResetAdaptiveStateForNewTable()
        {
            CurrentFlushThreshold = InitialFlushThreshold;
            EstimatedBytesPerRow = 500;
            LastFlushTime = DateTime.UtcNow;
            LastProgressValue = Count;
            LastProgressUpdateTime = DateTime.MinValue;
        }

        private void LoadTheme()
        {
            ExportTabView.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AppWindowSurfaceBrush");
            ExportTabView.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ControlBorderColorBrush");
        }

        private void LoadSetting()
        {
            // Several settings are stored negated ("Not...") and are inverted here and again in
            // SaveSetting. An empty delimiter or decimal falls back to "," or ".", and the quote
            // is normalized; these are written back and saved so the stored settings hold the
            // defaults.
            var setting = AppDelegate.AppSetting;

            ConvertNullToEmpty.IsChecked = !setting.ExportTableCSVNotConvertNullToEmpty;
            ConvertLinebreakToSpace.IsChecked = setting.ExportTableCSVReplaceLineBreakWithSpace;
            IncludeHeaderButton.IsChecked = !setting.ExportTableCSVNotIncludeFieldName;

            if (string.IsNullOrEmpty(setting.ExportTableCSVTerminate))
            {
                setting.ExportTableCSVTerminate = ",";
            }
            CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, setting.ExportTableCSVTerminate);

            var normalizedSwap = CsvExportOptionHelper.NormalizeQuoteValue(setting.ExportTableCSVSwap);
            setting.ExportTableCSVSwap = normalizedSwap;
            CsvExportOptionHelper.SelectQuoteValue(SwapList, normalizedSwap);

            // Restores the line break choice by index, while GettLineBreakChar reads the list's
            // Text.
            LineBreakList.SelectedIndex = setting.ExportTableCSVLineBreak;

            if (string.IsNullOrEmpty(setting.ExportTableCSVDecimal))
            {
                setting.ExportTableCSVDecimal = ".";
            }
            DecimalList.Text = setting.ExportTableCSVDecimal;

            CompressGzipCheckbox.IsChecked = setting.ExportTableSQLCompressGzip;

            // Only drivers reporting SupportSQLExportOptions enable the SQL structure, drop and
            // data options.
            if (this.DatabaseSv.database?.SupportSQLExportOptions == true)
            {
                this.SQLOptionsEnabled = true;
            }
            else
            {
                this.SQLOptionsEnabled = false;
            }

            setting.Save();
        }

        /// <summary>
        /// Mirror of LoadSetting. ExportItems and the gzip path call it after the export has been
        /// started.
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

            AppDelegate.AppSetting.Save();
        } // SaveSetting

        /// <summary>
        /// Reacts only when the custom entry is picked. Entered text becomes the custom delimiter;
        /// a cancelled dialog or empty text falls back to ",".
        /// </summary>
        private void SelectDelimiter(object sender, EventArgs e)
        {
            if (!CsvExportOptionHelper.IsCustomDelimiterSelected(DelimiterList)) return;

            var inputWindow = new SimpleInputWindow(Localizer.Localized("Delimiter"), "", "", null, null)
            {
                Owner = this
            };
            if (inputWindow.ShowInputDialog())
            {
                var value = inputWindow.ValueTextBox.Text;
                if (!string.IsNullOrEmpty(value))
                {
                    CsvExportOptionHelper.SelectCustomDelimiterValue(DelimiterList, value);
                    return;
                }
            }
            CsvExportOptionHelper.SelectDelimiterValue(DelimiterList, ",");
        }

        private string GetSwapChar()
        {
            return CsvExportOptionHelper.GetSelectedQuoteValue(SwapList);
        }

        /// <summary>
        /// The list shows escape sequences as text (backslash n, and so on), which are mapped to
        /// real characters here. Any other text gives "\n".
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

        /// <summary>
        /// Returns early without a database. The Checked and Unchecked handlers are detached while
        /// ShowAllDatabases is set, so any checkbox event raised by that change does not start a
        /// second tree reload.
        /// </summary>
        private void DetermineToLoadAllDatabases()
        {
            if (DatabaseSv.database == null) return;

            ShowAllDbsChb.Checked -= ShowAllDbsChb_Toggled;
            ShowAllDbsChb.Unchecked -= ShowAllDbsChb_Toggled;

            if (DatabaseSv.database.HasSchema)
            {
                // Schema-based drivers count schemas; the others count databases.
                ShowAllDbsChb.Content = "Show All Schemas";
                if (DatabaseSv.Schemas.Count < MAXIMUM_DATABASES_TO_SHOW)
                {
                    ShowAllDatabases = true;
                    ShowAllDbsContainer.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ShowAllDatabases = false;
                    ShowAllDbsContainer.Visibility = Visibility.Visible;
                }
            }
            else
            {
                ShowAllDbsChb.Content = "Show All Databases";
                if (DatabaseSv.Databases.Count < MAXIMUM_DATABASES_TO_SHOW)
                {
                    ShowAllDatabases = true;
                    ShowAllDbsContainer.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ShowAllDatabases = false;
                    ShowAllDbsContainer.Visibility = Visibility.Visible;
                }
            }

            ShowAllDbsChb.Checked += ShowAllDbsChb_Toggled;
            ShowAllDbsChb.Unchecked += ShowAllDbsChb_Toggled;
        }

        private void ShowAllDbsChb_Toggled(object sender, RoutedEventArgs e)
        {
            LoadTreeViewAsync();
        }

        /// <summary>
        /// Snapshots the old groups so each rebuilt group can keep its expanded state, then clears
        /// the tree. Without a database the tree stays empty.
        /// </summary>
        private async void LoadTreeViewAsync()
        {
            var oldGroups = this.Groups.ToList();

            Groups.Clear();

            if (DatabaseSv.database == null) return;

            // A driver without schemas and with no databases loaded yet fetches its database list
            // on the service queue first. The show-all decision is then redone on the UI thread
            // with handlers detached, as in DetermineToLoadAllDatabases.
            if (!DatabaseSv.database.HasSchema && DatabaseSv.Databases.Count == 0)
            {
                await DatabaseSv.Queue.Enqueue(() => DatabaseSv.LoadDatabases());
                Dispatcher.Invoke(() =>
                {
                    ShowAllDbsChb.Checked -= ShowAllDbsChb_Toggled;
                    ShowAllDbsChb.Unchecked -= ShowAllDbsChb_Toggled;

                    ShowAllDatabases = DatabaseSv.Databases.Count < MAXIMUM_DATABASES_TO_SHOW;
                    ShowAllDbsContainer.Visibility = DatabaseSv.Databases.Count < MAXIMUM_DATABASES_TO_SHOW ? Visibility.Collapsed : Visibility.Visible;

                    ShowAllDbsChb.Checked += ShowAllDbsChb_Toggled;
                    ShowAllDbsChb.Unchecked += ShowAllDbsChb_Toggled;
                });
            }

            // The table list is copied before the render runs, so the build works on a fixed
            // snapshot.
            var allTables = DatabaseSv.Tables.ToList();

            // The build runs in one of four layouts, tried in order: schema groups, database
            // groups, one group for a named database, or a flat list of tables.
            RenderQueue.Enqueue(() =>
            {
                if (DatabaseSv.database.HasSchema)
                {
                    var selected = DatabaseSv.SchemaName;
                    var filteredSchemas = new List<string>();
                    // Without show-all, only the selected schema is listed, or the first schema
                    // when the selected one is absent; with no schemas there are no groups.
                    if (ShowAllDatabases)
                    {
                        filteredSchemas.AddRange(DatabaseSv.Schemas.ToArray());
                    }
                    else
                    {
                        var schemaList = DatabaseSv.Schemas.ToList();

                        var defaultSchema = schemaList.Find((o) => o == selected);
                        if (defaultSchema != null)
                        {
                            filteredSchemas.Add(defaultSchema);
                        }
                        else if (schemaList.Count > 0)
                        {
                            filteredSchemas.Add(schemaList[0]);
                        }
                    }

                    // groups, and each group's items, are lazy. The ExportGroups are really built
                    // when AddRange enumerates them inside Dispatcher.Invoke, on the UI thread.
                    var groups = filteredSchemas.Select((schema) => {

                        var items = allTables.FindAll((o) => o.Schema == schema).Select((o) =>
                        {
                            var key = o.Schema + "." + o.Name;
                            return new ExportItem(o)
                            {
                                IncludeData = IncludeDataKeys.Contains(key),
                                IncludeDrop = IncludeDropKeys.Contains(key),
                                IncludeStructure = IncludeStructureKeys.Contains(key),
                            };
                        });
                        // Matches the previous tree by group name to carry over IsExpanded.
                        var oldGroup = oldGroups.Find((o1) =>
                            {
                                var existingGroup = o1 as ExportGroup;
                                return existingGroup != null && existingGroup.Name == schema;
                            });
                        
                        // With no previous group, only the selected schema starts expanded.
                        // IsLoaded is false for a schema with no known tables, so expanding it
                        // loads them. Count() builds throwaway items, and AddRange builds the ones
                        // kept.
                        var group = new ExportGroup(schema, "schema")
                        {
                            IsExpanded = (oldGroup as ExportGroup)?.IsExpanded ?? schema == selected,
                            IsLoaded = items.Count() > 0,
                            IsLoading = false,
                        };
                        group.Items.AddRange(items);

                        return group;
                    });

                    Dispatcher.Invoke(() =>
                    {
                        Groups.AddRange(groups);
                    });
                    return;
                }

                // Databases without schemas follow the same pattern, with tables matched by Schema
                // equal to the database name.
                if (DatabaseSv.Databases.Count > 0)
                {
                    var selected = DatabaseSv.DatabaseName;
                    var filteredDatabases = new List<SQLDatabase>();
                    if (ShowAllDatabases)
                    {
                        filteredDatabases.AddRange(DatabaseSv.Databases);
                    }
                    else
                    {
                        var databaseList = DatabaseSv.Databases.ToList();

                        var defaultDatabase = databaseList.Find((o) => o.Name == selected);
                        if (defaultDatabase != null)
                        {
                            filteredDatabases.Add(defaultDatabase);
                        }
                        else if (databaseList.Count > 0)
                        {
                            filteredDatabases.Add(databaseList[0]);
                        }
                    }

                    var groups = filteredDatabases.Select(database => {
                        var items = allTables.FindAll((o) => o.Schema == database.Name).Select((o) =>
                        {
                            var key = o.Schema + "." + o.Name;
                            return new ExportItem(o)
                            {
                                IncludeData = IncludeDataKeys.Contains(key),
                                IncludeDrop = IncludeDropKeys.Contains(key),
                                IncludeStructure = IncludeStructureKeys.Contains(key),
                            };
                        });
                        var oldGroup = oldGroups.Find((o1) =>
                            {
                                var existingGroup = o1 as ExportGroup;
                                return existingGroup != null && existingGroup.Name == database.Name;
                            });

                        var group = new ExportGroup(database.Name, "database")
                        {
                            IsExpanded = (oldGroup as ExportGroup)?.IsExpanded ?? database.Name == selected,
                            IsLoaded = items.Count() > 0,
                            IsLoading = false,
                        };
                        group.Items.AddRange(items);

                        return group;
                    });

                    Dispatcher.Invoke(() =>
                    {
                        Groups.AddRange(groups);
                    });
                    return;
                }

                // No database list but a named database: all snapshot tables go under one group,
                // expanded unless a previous group said otherwise.
                if (!string.IsNullOrWhiteSpace(DatabaseSv.DatabaseName))
                {
                    var selected = DatabaseSv.DatabaseName;
                    var items = allTables.Select((o) =>
                    {
                        var key = o.Schema + "." + o.Name;
                        return new ExportItem(o)
                        {
                            IncludeData = IncludeDataKeys.Contains(key),
                            IncludeDrop = IncludeDropKeys.Contains(key),
                            IncludeStructure = IncludeStructureKeys.Contains(key),
                        };
                    });
                    var oldGroup = oldGroups.Find((o1) =>
                    {
                        var existingGroup = o1 as ExportGroup;
                        return existingGroup != null && existingGroup.Name == selected;
                    });

                    var group = new ExportGroup(selected, "database")
                    {
                        IsExpanded = (oldGroup as ExportGroup)?.IsExpanded ?? true,
                        IsLoaded = items.Count() > 0,
                        IsLoading = false,
                    };
                    group.Items.AddRange(items);

                    Dispatcher.Invoke(() =>
                    {
                        Groups.Add(group);
                    });
                    return;
                }

                // No grouping at all: the tables become top-level items.
                var tableItems = allTables.Select((o) =>
                {
                    var key = o.Schema + "." + o.Name;
                    return new ExportItem(o)
                    {
                        IncludeData = IncludeDataKeys.Contains(key),
                        IncludeDrop = IncludeDropKeys.Contains(key),
                        IncludeStructure = IncludeStructureKeys.Contains(key),
                    };
                });
                Dispatcher.Invoke(() =>
                {
                    Groups.AddRange(tableItems);
                });
            });
        }

        /// <summary>
        /// Loads a group's tables the first time it is expanded. IsLoaded and IsLoading stop a
        /// repeat load, including one from a second expansion while the first is still in flight.
        /// </summary>
        private void ItemsTree_TreeViewItemExpanded(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded) return;

            if (!((sender as TreeViewItem)?.DataContext is ExportGroup group)) return;
            if (group.IsLoaded) return;
            if (group.IsLoading) return;
            group.IsLoading = true;

            DatabaseSv.Queue.Enqueue(() =>
            {
                // Database groups pass their name as the database argument, schema groups as the
                // schema argument; the other argument is "".
                var selected = group.Type == "database" ? group.Name : "";
                var schema = group.Type == "schema" ? group.Name : "";
                var tables = DatabaseSv.LoadTables(selected, schema);

                // Items are lazy and are built inside Dispatcher.Invoke, on the UI thread, with
                // their ticks taken from the key sets at that moment.
                var items = tables.Select((o) =>
                {
                    var key = o.Schema + "." + o.Name;
                    return new ExportItem(o)
                    {
                        IncludeData = IncludeDataKeys.Contains(key),
                        IncludeDrop = IncludeDropKeys.Contains(key),
                        IncludeStructure = IncludeStructureKeys.Contains(key),
                    };
                });

                Dispatcher.Invoke(() =>
                {
                    group.IsLoaded = true;
                    group.Items.AddRange(items);
                    group.IsLoading = false;
                });
            });
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // Drags the borderless window with the left button.
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog. An exception is reported and treated as Cancel. OK
        /// or Yes is accepted only when the path is non-blank and exists.
        /// </summary>
        private bool SelectFolder()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result;
            try
            {
                result = dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                result = System.Windows.Forms.DialogResult.Cancel;
                ProgressBar.ReportError(ex.Message, "Error");
            }

            if (result != System.Windows.Forms.DialogResult.OK && result != System.Windows.Forms.DialogResult.Yes)
            {
                return false;
            }

            FolderPath = dialog.SelectedPath;
            if (string.IsNullOrWhiteSpace(FolderPath)) return false;
            if (!Directory.Exists(FolderPath))
            {
                Alert.Show("Folder is invalid", "Error");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The save dialog is prefilled with the name from FileNameControl. Cancel or a blank path
        /// returns false.
        /// </summary>
        private bool SelectFile()
        {
            var fileName = FileNameControl.GetSafeFileName();
            var dialog = new SaveFileDialog()
            {
                Filter = "SQL File (*.sql)|*.sql|All Files (*.*)|*.*",
                DefaultExt = "sql",
                FileName = fileName,
            };
            if (!(dialog.ShowDialog() ?? false)) return false;

            FilePath = dialog.FileName;
            return !string.IsNullOrWhiteSpace(FilePath);
        }

        /// <summary>
        /// Tab order maps to formats; index 0 or any unknown index gives CSV.
        /// </summary>
        private ExportType GetExportType()
        {
            switch (ExportTabView.SelectedIndex)
            {
                case 1: return ExportType.JSON;
                case 2: return ExportType.SQL;
                case 3: return ExportType.EXCEL;
                default: return ExportType.CSV;
            }
        }

        /// <summary>
        /// CSV, JSON and Excel need the data tick; SQL takes an item with any of the three ticks.
        /// Only items already in the tree are scanned, so a group that was never loaded contributes
        /// nothing, even if its keys are set.
        /// </summary>
        private List<ExportItem> GetCheckedItems(ExportType type)
        {
            var result = new List<ExportItem>();
            var groups = Groups.ToList();
            switch (type)
            {
                case ExportType.CSV:
                case ExportType.JSON:
                case ExportType.EXCEL:
                    foreach (var o in groups)
                    {
                        if (o is ExportGroup group)
                        {
                            foreach (var item in group.Items)
                            {
                                if (item.IncludeData) result.Add(item);
                            }
                            continue;
                        }
                        if (o is ExportItem exportItem && exportItem.IncludeData)
                        {
                            result.Add(exportItem);
                        }
                    }
                    break;

                case ExportType.SQL:
                    foreach (var o in groups)
                    {
                        if (o is ExportGroup group)
                        {
                            foreach (var item in group.Items)
                            {
                                if (item.IncludeData || item.IncludeStructure || item.IncludeDrop) result.Add(item);
                            }
                            continue;
                        }
                        if (o is ExportItem exportItem
                            && (exportItem.IncludeData || exportItem.IncludeStructure || exportItem.IncludeDrop))
                        {
                            result.Add(exportItem);
                        }
                    }
                    break;
            }
            return result;
        }

        private void StartExport(object sender, RoutedEventArgs e)
        {
            // A compressed SQL export skips the dialogs and the queue pipeline here and goes to
            // ExportGzip.
            if (GetExportType() == ExportType.SQL && (CompressGzipCheckbox.IsChecked ?? false))
            {
                ExportGzip();
                return;
            }

            this.ExportType = GetExportType();
            var items = GetCheckedItems(this.ExportType);
            if (items.Count == 0)
            {
                Alert.Show(Localizer.Localized("Please_select_any_tables_before_exporting"), Localizer.Localized("Warning"));
                return;
            }

            // Folder formats ask for a folder, SQL asks for a file; cancelling either dialog stops
            // before anything is written.
            bool shouldBegin = false;
            switch (this.ExportType)
            {
                case ExportType.CSV:
                case ExportType.JSON:
                case ExportType.EXCEL:
                    shouldBegin = SelectFolder();
                    break;
                case ExportType.SQL:
                    shouldBegin = SelectFile();
                    break;
            }

            if (!shouldBegin) return;
            ExportItems(items);
        }

        /// <summary>
        /// Copies each item's three ticks into SqlGzipExportTable. SqlGzipExport.Run receives the
        /// file name, the table export action and SaveSetting as a callback.
        /// </summary>
        private void ExportGzip()
        {
            var items = GetCheckedItems(ExportType.SQL);
            if (items.Count == 0)
            {
                Alert.Show(Localizer.Localized("Please_select_any_tables_before_exporting"), Localizer.Localized("Warning"));
                return;
            }

            var tables = items.Select((item) => new SqlGzipExportTable(item.Ref)
            {
                IncludeDrop = item.IncludeDrop,
                IncludeStructure = item.IncludeStructure,
                IncludeData = item.IncludeData,
            }).ToList();

            SqlGzipExport.Run(
                this,
                this.DatabaseSv,
                FileNameControl.GetSafeFileName(),
                (export) => export.ExportTables(tables, true),
                saveSettings: SaveSetting,
                detail: string.Join(", ", items.Select((item) => item.Ref.Name))
                );
        }

        /// <summary>
        /// Returns false when cancelled or given a blank path, and true without reopening when the
        /// same path is already open. Callers delete the file before opening it.
        /// </summary>
        private async Task<bool> OpenFileStream(string path)
        {
            if (ProgressBar.IsCancel) return false;
            if (string.IsNullOrWhiteSpace(path)) return false;

            if (StreamWritter != null)
            {
                if (FilePath == path) return true;
                // A different file is open, so its close is queued first; the await ensures the
                // old stream closes before the new one is created.
                await WriteQueue.Enqueue(() =>
                {
                    StreamWritter?.Close();
                    StreamWritter = null;
                    FilePath = "";
                });
            }

            try
            {
                // The writer is created inside WriteQueue, in order with the other stream work,
                // with a 64 KB buffer, UTF-8 and a predicate reading IsCancel. If the awaited step
                // throws, the catch clears the writer and path and returns false.
                await WriteQueue.Enqueue(() =>
                {
                    StreamWritter = new TransferTextWriter(
                        path,
                        true,
                        Encoding.UTF8,
                        65536,
                        () => ProgressBar.IsCancel);
                    FilePath = path;
                });

                return true;
            }
            catch
            {
                await WriteQueue.Enqueue(() =>
                {
                    StreamWritter = null;
                    FilePath = "";
                });
                return false;
            }
        }

        /// <summary>
        /// Fire-and-forget: the content is queued and the caller does not wait. A null writer makes
        /// the write a no-op. A failed write is logged, reported on the UI thread and sets IsCancel
        /// so the later stages stop. The optional value updates progress after the write lands.
        /// </summary>
        private void WriteToFile(string content, int? progressValue = null)
        {
            try
            {
                WriteQueue.Enqueue(() =>
                {
                    try
                    {
                        if (StreamWritter == null) return;
                        StreamWritter.Write(content);
                        if (progressValue.HasValue)
                        {
                            ProgressBar.UpdateProgress(progressValue.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppDelegate.Logger($"WriteToFile failed: {ex}");
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ProgressBar.ReportError($"Export failed: {ex.Message}");
                        });
                        ProgressBar.IsCancel = true;
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Marshals to the UI thread because callers run on worker queues.
        /// </summary>
        private void UpdateProgressBarFileName(string name)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressBar.FileName.Content = name;
            });
        }

        /// <summary>
        /// Runs the whole export. BeginTransferAsync must succeed first; then the options are
        /// captured, rows are counted, paths are planned, the items are queued and, for SQL, the
        /// preamble is written. Only then does the item chain start.
        /// </summary>
        private async void ExportItems(List<ExportItem> items)
        {
            if (!await ProgressBar.BeginTransferAsync(
                configuration: this,
                export: true,
                outputPath: this.ExportType == ExportType.SQL ? FilePath : FolderPath,
                needsConnection: true,
                detail: string.Join(", ", items.Select((item) => item.Ref.Name)),
                folderOutput: this.ExportType != ExportType.SQL
                ))
            {
                return;
            }
            // From here on, every query uses the progress window's working database.
            DatabaseSv = ProgressBar.WorkingDatabase;
            if (DatabaseSv.database == null) return;
            PostDataStatements.Clear();

            FirstLineIsHeader = IncludeHeaderButton.IsChecked ?? false;
            SwapChar = GetSwapChar();
            NewLineChar = GettLineBreakChar();
            DelimiterChar = GetDelimiterChar();
            DecimalChar = DecimalList.Text;
            IsConvertNullToEmpty = ConvertNullToEmpty.IsChecked ?? false;
            IsConvertLinebreakToSpace = ConvertLinebreakToSpace.IsChecked ?? false;

            int total = 0;
            foreach (var item in items)
            {
                // Counting runs one table at a time on the service queue and is awaited. A missing
                // result, no rows or a non-numeric first value adds nothing; for example, counts
                // of 120 and 30 give a total of 150.
                await DatabaseSv.Queue.Enqueue(() =>
                {
                    var query = DatabaseSv.database.CountRowsQuery(item.Ref);
                    var res = DatabaseSv.ExecuteQuery(new QueryParams(query));
                    if (res == null || res.Rows.Count == 0) return;
                    var value = res.Rows[0]?.Raw(0) ?? "";
                    if (value != null && int.TryParse(value, out int count))
                    {
                        total += count;
                    }
                });

                // Metadata is loaded once per table (the flag is set before the load), except for
                // Redis.
                if (DatabaseSv.database.Driver() != SQLDriver.Redis && !item.Ref.MetaLoaded)
                {
                    item.Ref.MetaLoaded = true;
                    await DatabaseSv.Queue.Enqueue(() =>
                    {
                        DatabaseSv.LoadTableMetaData(item.Ref);
                    });
                }
            }

            if (ProgressBar.IsCancel) return;

            // Progress starts from Count, which is not reset here.
            ProgressBar.ProgressBar.Maximum = total;
            ProgressBar.Total = total;
            ProgressBar.UpdateProgress(Count);

            if (this.ExportType == ExportType.EXCEL)
            {
                // Each Excel export gets a fresh queue with capacity 6 and a zeroed row counter.
                ExcelQueue?.Dispose();
                ExcelQueue = new ExportWriteQueue(6);
                ExcelWrittenRows = 0;
            }

            OutputPathMap.Clear();
            UsedOutputPaths.Clear();

            if (this.ExportType == MelsaVel.Source.Windows.Workspace.ExportType.CSV ||
                this.ExportType == MelsaVel.Source.Windows.Workspace.ExportType.JSON ||
                this.ExportType == MelsaVel.Source.Windows.Workspace.ExportType.EXCEL)
            {
                var extension = this.ExportType == MelsaVel.Source.Windows.Workspace.ExportType.JSON
                    ? "json"
                    : this.ExportType == MelsaVel.Source.Windows.Workspace.ExportType.EXCEL ? "xlsx" : "csv";
                // Paths are planned before writing starts, so tables whose names collide get their
                // final names in item order.
                foreach (var item in items)
                {
                    var context = ExportFileNameContext.ForTable(DatabaseSv, item.Ref.Name, item.Ref.Schema);
                    var baseName = FileNameControl.GetFileName(context);
                    OutputPathMap[item] = ExportFileNameService.BuildUniquePath(FolderPath, baseName, extension, UsedOutputPaths);
                }
            }

            foreach (var item in items)
            {
                ExportQueue.Enqueue(item);
            }

            if (this.ExportType == ExportType.SQL)
            {
                // SQL writes one file: an existing one is deleted, then opened. A failure to
                // delete or open alerts the user and ends the export through FinishExport.
                if (!SystemService.DelFile(FilePath))
                {
                    Alert.Show("Could not delete the current SQL file", Localizer.Localized("Error"));
                    FinishExport();
                    return;
                }
                if (!await OpenFileStream(FilePath))
                {
                    Alert.Show("Could not write to file", Localizer.Localized("Error"));
                    FinishExport();
                    return;
                }

                await ExportSQLHeader();

                // Generate post statements when needed
                if (DatabaseSv.database.SupportSQLExportOptions)
                {
                    UpdateProgressBarFileName("Export structure…");
                    foreach (var item in items)
                    {
                        // Drops are written only for tables, views and materialized views, with
                        // the type compared in lower case.
                        var dropTypes = new List<String>(3) { "table", "view", "materializedview" };
                        if (item.IncludeDrop && dropTypes.Contains(item.Ref.Type.ToLower()))
                        {
                            await ExportDropTable(item);
                        }
                    }

                    var responseMap = await ExportSequencesAndDefineTypes(items);

                    foreach (var item in items)
                    {
                        if (item.IncludeStructure)
                        {
                            await ExportStructure(item, responseMap);
                        }
                    }
                }
            }

            // Starts the item chain, which continues on its own through the completion callbacks.
            // Settings are saved without waiting for it.
            CheckQueueAndExportContent();
            SaveSetting();
        }

        /// <summary>
        /// Continuation point for the chain: each finished or skipped item calls back here. An
        /// empty queue ends the export through OnAllItemsExported; otherwise the next item is
        /// started according to the format.
        /// </summary>
        private void CheckQueueAndExportContent()
        {
            if (ExportQueue.Count == 0)
            {
                OnAllItemsExported();
            }
            else
            {
                var item = ExportQueue.Dequeue();
                switch (ExportType)
                {
                    case MelsaVel.Source.Windows.Workspace.ExportType.CSV:
                    case MelsaVel.Source.Windows.Workspace.ExportType.JSON:
                    case MelsaVel.Source.Windows.Workspace.ExportType.EXCEL:
                        SplitFileAndExportContentFor(item);
                        break;

                    case MelsaVel.Source.Windows.Workspace.ExportType.SQL:
                        ExportContentFor(item);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes one item to its own file. A blank table name, or a file that cannot be deleted or
        /// opened, skips straight to the next item. If the item is missing from OutputPathMap, the
        /// sanitized table name in FolderPath is used instead.
        /// </summary>
        private async void SplitFileAndExportContentFor(ExportItem item)
        {
            if (DatabaseSv.database == null) return;
            if (string.IsNullOrWhiteSpace(item.Ref.Name))
            {
                CheckQueueAndExportContent();
                return;
            }

            string extension = "csv";
            switch (ExportType)
            {
                case MelsaVel.Source.Windows.Workspace.ExportType.JSON: extension = "json"; break;
                case MelsaVel.Source.Windows.Workspace.ExportType.SQL: extension = "sql"; break;
                case MelsaVel.Source.Windows.Workspace.ExportType.EXCEL: extension = "xlsx"; break;
            }

            var filePath = OutputPathMap.TryGetValue(item, out var outputPath)
                ? outputPath
                : System.IO.Path.Combine(FolderPath, ExportFileNameService.SanitizeFileName(item.Ref.Name) + "." + extension);

            UpdateProgressBarFileName(item.Ref.Name);
            if (ExportType == ExportType.EXCEL)
            {
                ProgressBar.UpdateStatus("Reading rows...", showElapsed: false);
            }

            // An existing file is removed first; a failed removal skips this item.
            if (!SystemService.DelFile(filePath))
            {
                CheckQueueAndExportContent();
                return;
            }

            // Excel does not use the text stream; its writer is created in the header step below.
            if (ExportType != ExportType.EXCEL)
            {
                if (!await OpenFileStream(filePath))
                {
                    CheckQueueAndExportContent();
                    return;
                }
            }

            // Two actions are queued on the service queue, header and then data, so the header
            // always goes out before the rows.
            DatabaseSv.Queue.Enqueue(() =>
            {
                switch (ExportType)
                {
                    case MelsaVel.Source.Windows.Workspace.ExportType.CSV:
                        if (FirstLineIsHeader == true)
                        {
                            // A one-row query is run only for its column names, each quoted with
                            // SwapChar and joined by DelimiterChar.
                            var fetchRowQuery = DatabaseSv.FetchRowQuery(item.Ref, limit: 1);
                            var result = DatabaseSv.ExecuteQuery(fetchRowQuery);
                            var columnNames = result.Columns.Select((e) => e.Name.AddQuote(SwapChar));

                            var header = string.Join(DelimiterChar, columnNames) + NewLineChar;
                            WriteToFile(header);
                        }
                        break;

                    case MelsaVel.Source.Windows.Workspace.ExportType.JSON:
                        // Opens the JSON array; OnAppendingDataFinished closes it.
                        WriteToFile("[" + Environment.NewLine);
                        break;

                    case MelsaVel.Source.Windows.Workspace.ExportType.EXCEL:
                        var headerQuery = DatabaseSv.FetchRowQuery(item.Ref, limit: 1);
                        var columns = DatabaseSv.ExecuteQuery(headerQuery)?.Columns ?? new List<ColumnInterface>();
                        // Invalid columns report an error and set IsCancel. The data step that
                        // follows then buffers and writes nothing.
                        if (!ExcelExportWriter.ValidateColumns(columns, out var validationMessage))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ProgressBar.ReportError(validationMessage);
                            });
                            ProgressBar.IsCancel = true;
                            break;
                        }

                        try
                        {
                            if (ProgressBar.IsCancel)
                            {
                                ExcelWriter?.Abort();
                            }
                            // Any writer left from an earlier item is aborted only if the export
                            // was cancelled, then disposed, before the new workbook is started.
                            ExcelWriter?.Dispose();
                            ExcelWriter = new ExcelExportWriter(filePath, columns);
                            ExcelWriter.Start();
                            FilePath = filePath;
                        }
                        catch (Exception ex)
                        {
                            AppDelegate.Logger($"Excel export start failed: {ex}");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ProgressBar.ReportError($"Export failed: {ex.Message}");
                            });
                            ProgressBar.IsCancel = true;
                        }
                        break;
                };
            });

            DatabaseSv.Queue.Enqueue(() =>
            {
                // Resets the per-table row separator and buffering state before the first chunk
                // arrives.
                FirstRow = true;
                ResetAdaptiveStateForNewTable();
                var dropTypes = new List<String>(3) { "table", "view", "materializedview" };
                // Rows are fetched only for tables, views and materialized views. Other types are
                // given an empty result so the chain still moves on through AppendData.
                if (dropTypes.Contains(item.Ref.Type.ToLower()))
                {
                    var query = DatabaseSv.FetchRowQuery(
                        item.Ref,
                        (List<string>)null,
                        -1,
                        -1,
                        "",
                        "",
                        false,
                        AppDelegate.AppSetting.GetDefaultTableOrderByForExport()
                    );
                    // The query uses the export sort order from settings and streams its results
                    // in chunks to AppendData.
                    DatabaseSv.ExecuteQuery(query, (finished, res) => AppendData(item, finished, res));
                }
                else
                {
                    AppendData(item, true, new EmptyQueryResult()
                    {
                        Status = 0,
                        Message = "EMPTY",
                    });
                }
            });
        }

        /// <summary>
        /// Data step for the SQL file. When the driver supports SQL options and data is not ticked,
        /// the item is skipped; only the type "table" (exact match) has rows fetched.
        /// </summary>
        private void ExportContentFor(ExportItem item)
        {
            if (DatabaseSv.database == null) return;
            UpdateProgressBarFileName(item.Ref.Name);

            DatabaseSv.Queue.Enqueue(() =>
            {
                // Drivers without SQL options always export data, since their items carry no
                // separate structure or drop step.
                if (false == DatabaseSv.database.SupportSQLExportOptions || item.IncludeData == true) {
                    FirstRow = true;
                    ResetAdaptiveStateForNewTable();
                    // Is a table
                    if (item.Ref.Type == "table")
                    {
                        var query = DatabaseSv.FetchRowQuery(
                            item.Ref,
                            (List<string>)null,
                            -1,
                            -1,
                            "",
                            "",
                            false,
                            AppDelegate.AppSetting.GetDefaultTableOrderByForExport()
                        );
                        DatabaseSv.ExecuteQuery(query, (finished, res) => AppendData(item, finished, res));
                    }
                    else
                    {
                        AppendData(item, true, new EmptyQueryResult()
                        {
                            Status = 0,
                            Message = "EMPTY",
                        });
                    }
                } else {
                    CheckQueueAndExportContent();
                }
            });
        }

        /// <summary>
        /// Called per result chunk, with finished set on the last one. A Status of 1 is reported
        /// but does not cancel. Chunks are added to BufferRows, and a flush decides when the buffer
        /// is written.
        /// </summary>
        private void AppendData(ExportItem item, bool finished, QueryResultInterface res)
        {
            if (!ProgressBar.IsCancel && res != null && res.Status == 1)
            {
                ProgressBar.ReportError(res.Message, "Export failed");
            }

            if (!ProgressBar.IsCancel && res?.Rows.Count > 0)
            {
                BufferRows.AddRange(res.Rows);
            }

            // On the last chunk, whatever is buffered is written with the last result's columns,
            // then the table is wrapped up.
            if (finished)
            {
                // Write any remaining buffered data
                if (!ProgressBar.IsCancel && BufferRows.Count > 0)
                {
                    var rowsToWrite = new List<RowInterface>(BufferRows);
                    BufferRows.Clear();
                    WriteData(item, rowsToWrite, res?.Columns ?? new List<ColumnInterface>());
                }
                OnAppendingDataFinished();
            }
            else
            {
                if (ProgressBar.IsCancel) return;

                // Flush when adaptive threshold is reached or timeout elapsed.
                var secondsSinceFlush = (DateTime.UtcNow - LastFlushTime).TotalSeconds;
                // A flush is due when the buffer reaches the threshold, or when it holds rows and
                // more than 2 seconds have passed since the last flush.
                bool shouldFlush = BufferRows.Count >= CurrentFlushThreshold || (BufferRows.Count > 0 && secondsSinceFlush > MaxWaitSeconds);

                // Excel always flushes when due. If a flush is not due yet but the buffer has
                // grown past twice the threshold, it waits for room in the Excel queue, which
                // slows the fetch.
                if (ExportType == ExportType.EXCEL)
                {
                    if (shouldFlush)
                    {
                        var rowsToWrite = new List<RowInterface>(BufferRows);
                        BufferRows.Clear();
                        WriteData(item, rowsToWrite, res?.Columns ?? new List<ColumnInterface>());
                    }
                    else if (BufferRows.Count > CurrentFlushThreshold * 2)
                    {
                        WaitForExcelQueueCapacity();
                    }
                }
                else if ((shouldFlush && WriteQueue.Count < 8))
                {
                    var rowsToWrite = new List<RowInterface>(BufferRows);
                    BufferRows.Clear();
                    WriteData(item, rowsToWrite, res?.Columns ?? new List<ColumnInterface>());
                }

                // Back-pressure: this callback thread is blocked while the buffer exceeds twice
                // the threshold. For example, with a threshold of 10,000 and 20,001 rows buffered,
                // it sleeps in 25 ms steps until at most 6 writes are pending or the export is
                // cancelled.
                if (ExportType != ExportType.EXCEL && BufferRows.Count > CurrentFlushThreshold * 2)
                {
                    while (!ProgressBar.IsCancel && WriteQueue.Count > 6)
                    {
                        System.Threading.Thread.Sleep(25);
                    }
                }
            }
        }

        /// <summary>
        /// Formats one batch and queues it. The cost estimate is updated first, so the next flush
        /// threshold follows the row size.
        /// </summary>
        private void WriteData(ExportItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            if (ProgressBar.IsCancel)
            {
                return;
            }
            if (rows.Count == 0) return;

            // Adaptive threshold: estimate bytes per row by sampling ~20 rows.
            var avgBytesPerRow = DatabaseHelper.EstimateBytesPerRow(rows, columns, 20);

            // Weighted average, 70% old and 30% new. For example, an estimate of 500 and a sample
            // of 1,500 give 800, so the threshold becomes 20,000,000 / 800 = 25,000 rows.
            EstimatedBytesPerRow = (long)(EstimatedBytesPerRow * 0.7 + avgBytesPerRow * 0.3);
            var calculatedThreshold = EstimatedBytesPerRow > 0 ? (int)(TargetBufferBytes / EstimatedBytesPerRow) : InitialFlushThreshold;
            CurrentFlushThreshold = calculatedThreshold < MinFlushThreshold ? MinFlushThreshold :
                                         (calculatedThreshold > MaxFlushThreshold ? MaxFlushThreshold : calculatedThreshold);
            LastFlushTime = DateTime.UtcNow;

            var content = new StringBuilder();

            // Excel rows go to their own queue, and Count is updated there after each write.
            if (ExportType == ExportType.EXCEL)
            {
                QueueExcelRows(rows);
                return;
            }

            Count += rows.Count;

            switch (ExportType)
            {
                case ExportType.CSV:
                    // Build CSV batch in memory first
                    var csvBatch = new StringBuilder();
                    // Rows are joined with NewLineChar and no line break follows the last row;
                    // FirstRow adds the separator between batches. A cancel mid-batch drops the
                    // whole batch.
                    foreach (var row in rows)
                    {
                        if (ProgressBar.IsCancel) return;
                        var str = DatabaseHelper.GetCSVData(row, columns, SwapChar, DelimiterChar, DecimalChar, IsConvertNullToEmpty, IsConvertLinebreakToSpace);
                        if (FirstRow)
                        {
                            FirstRow = false;
                            csvBatch.Append(str);
                        }
                        else
                        {
                            csvBatch.Append(NewLineChar).Append(str);
                        }
                    }
                    // Add entire batch to content at once
                    content.Append(csvBatch.ToString());
                    break;

                case ExportType.JSON:
                    // Build JSON batch with proper comma placement
                    var jsonBatch = new StringBuilder();
                    try
                    {
                        // Rows are separated by a comma and a line break. A formatting error logs
                        // the failure, reports it and cancels the export.
                        foreach (var row in rows)
                        {
                            if (ProgressBar.IsCancel) return;
                            var str = DatabaseHelper.GetJSONString(row, columns);
                            if (FirstRow)
                            {
                                FirstRow = false;
                                jsonBatch.Append(str);
                            }
                            else
                            {
                                jsonBatch.Append(",").Append(Environment.NewLine).Append(str);
                            }
                        }
                        content.Append(jsonBatch.ToString());
                    }
                    catch (Exception ex)
                    {
                        AppDelegate.Logger($"JSON export failed: {ex}");
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ProgressBar.ReportError($"Export failed: {ex.Message}");
                        });
                        ProgressBar.IsCancel = true;
                        return;
                    }

                    break;

                case ExportType.SQL:
                    if (ProgressBar.IsCancel) return;
                    // The SQL batch is written straight inside a WriteQueue action rather than
                    // through WriteToFile. isFirst and progressValue are captured now because the
                    // action runs later, after FirstRow and Count have moved on.
                    bool isFirst = FirstRow;
                    FirstRow = false;
                    int progressValue = Count;

                    WriteQueue.Enqueue(() =>
                    {
                        try
                        {
                            if (StreamWritter == null) return;
                            if (ProgressBar.IsCancel) return;
                            // Puts a line break between consecutive batches of the same table.
                            if (!isFirst) StreamWritter.Write(Environment.NewLine);
                            DatabaseHelper.WriteSQLLinesToWriter(StreamWritter, DatabaseSv, item.Ref, rows, columns);
                            ProgressBar.UpdateProgress(progressValue);
                        }
                        catch (Exception ex)
                        {
                            AppDelegate.Logger($"SQL export failed: {ex}");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ProgressBar.ReportError($"Export failed: {ex.Message}");
                            });
                            ProgressBar.IsCancel = true;
                        }
                    });
                    break;
            }

            // The CSV or JSON text is queued with Count as its progress value.
            if (ExportType != ExportType.SQL && ExportType != ExportType.EXCEL)
            {
                WriteToFile(content.ToString(), Count);
            }
        }

        /// <summary>
        /// Table wrap-up. For CSV, JSON and SQL the next item can start before the queued writes
        /// land; OpenFileStream's close goes through the same WriteQueue, so the order is kept.
        /// </summary>
        private void OnAppendingDataFinished()
        {
            switch (ExportType)
            {
                case MelsaVel.Source.Windows.Workspace.ExportType.CSV:
                    CheckQueueAndExportContent();
                    break;

                case MelsaVel.Source.Windows.Workspace.ExportType.JSON:
                    // Closes the array opened in the header step.
                    WriteToFile(Environment.NewLine + "]");
                    CheckQueueAndExportContent();
                    break;

                case MelsaVel.Source.Windows.Workspace.ExportType.SQL:
                    WriteToFile(Environment.NewLine);
                    CheckQueueAndExportContent();
                    break;

                case MelsaVel.Source.Windows.Workspace.ExportType.EXCEL:
                    // Completion is queued behind this table's pending row writes. The writer is
                    // always disposed in finally, and aborted first if cancelled.
                    ExcelQueue?.Enqueue(() =>
                    {
                        try
                        {
                            if (!ProgressBar.IsCancel)
                            {
                                ExcelWriter?.Complete((status) =>
                                {
                                    ProgressBar.UpdateStatus(status, showElapsed: true);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            AppDelegate.Logger($"Excel export complete failed: {ex}");
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                ProgressBar.ReportError($"Export failed: {ex.Message}");
                            }));
                            ProgressBar.IsCancel = true;
                        }
                        finally
                        {
                            if (ProgressBar.IsCancel)
                            {
                                ExcelWriter?.Abort();
                            }
                            ExcelWriter?.Dispose();
                            ExcelWriter = null;
                        }

                        // A cancelled Excel export ends here instead of starting the remaining
                        // items.
                        if (ProgressBar.IsCancel)
                        {
                            FinishExport();
                        }
                        else
                        {
                            CheckQueueAndExportContent();
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// For SQL, the deferred statements and the footer are queued after all data, and
        /// FinishExport then queues the close behind them.
        /// </summary>
        private async void OnAllItemsExported()
        {
            if (ExportType == MelsaVel.Source.Windows.Workspace.ExportType.SQL)
            {
                ExportPostDataStatements();
                await ExportSQLFooter();
            }
            FinishExport();
        }

        private void ExportPostDataStatements()
        {
            // Each statement is trimmed, all trailing semicolons are removed and one is added
            // back, followed by a blank line. For example, "ALTER TABLE t ADD ...;; " becomes
            // "ALTER TABLE t ADD ...;".
            if (ProgressBar.IsCancel || PostDataStatements.Count == 0) return;

            // Write the post data statements at the end.
            var content = Environment.NewLine + Environment.NewLine + String.Join("", PostDataStatements.Select((statement) => {
                return $"{statement.Trim().TrimEnd(';')};{Environment.NewLine}{Environment.NewLine}";
            }));
            WriteToFile(content);
        }

        /// <summary>
        /// Gets the driver's dump header on the service queue; the write itself is queued by
        /// WriteToFile.
        /// </summary>
        private async Task<bool> ExportSQLHeader()
        {
            if (DatabaseSv.database == null) return false;
            await DatabaseSv.Queue.Enqueue(() =>
            {
                string dumpDatabase = DatabaseSv.database.DumpDatabaseHeader();
                WriteToFile(dumpDatabase);
            });
            return true;
        }

        private async Task<bool> ExportSQLFooter()
        {
            if (DatabaseSv.database == null) return false;
            await DatabaseSv.Queue.Enqueue(() =>
            {
                string dumpFooter = DatabaseSv.database.DumpDatabaseFooter();
                WriteToFile(dumpFooter);
            });
            return true;
        }

        /// <summary>
        /// Sequences and defined types for all selected items are written under one comment block.
        /// The returned map is passed to ExportStructure; without a database the map is empty.
        /// </summary>
        private async Task<Dictionary<string, QueryResultInterface>> ExportSequencesAndDefineTypes(List<ExportItem> exportItems)
        {
            if (DatabaseSv.database == null) return new Dictionary<string, QueryResultInterface>();
            Dictionary<string, QueryResultInterface> responseMap = new Dictionary<string, QueryResultInterface>();

            await DatabaseSv.Queue.Enqueue(() =>
            {
                var selectedItems = exportItems.Select(o => o.Ref).ToList();
                var tuple = DatabaseSv.FetchItemSequencesAndDefineTypes(selectedItems);
                var postStatements = tuple.Item1;
                var newMap = tuple.Item2;

                if (postStatements.Count > 0)
                {
                    var content = "-- Sequence and defined type" + Environment.NewLine + String.Join(Environment.NewLine, postStatements) + Environment.NewLine + Environment.NewLine;
                    WriteToFile(content);
                }
                responseMap = newMap;
            });
            return responseMap;
        }

        /// <summary>
        /// Writes the driver's delete statements for the item, one per line.
        /// </summary>
        private async Task<bool> ExportDropTable(ExportItem item)
        {
            if (DatabaseSv.database == null) return false;
            await DatabaseSv.Queue.Enqueue(() =>
            {
                var statements = DatabaseSv.database.DeleteItemQuery(item.Ref, true);
                var content = String.Join(Environment.NewLine, statements) + Environment.NewLine;
                WriteToFile(content);
            });
            return true;
        }

        /// <summary>
        /// Only the first creation statement is written immediately. The rest go to
        /// PostDataStatements so they are applied after the data is loaded. Constraints are not
        /// requested here.
        /// </summary>
        private async Task<bool> ExportStructure(ExportItem item, Dictionary<string, QueryResultInterface> map)
        {
            await DatabaseSv.Queue.Enqueue(() =>
            {
                var statements = DatabaseSv.FetchItemCreationStatementsForExporting(
                    item.Ref,
                    includeConstraints: false,
                    initialResponseMap: map
                    );
                if (statements.Count > 0)
                {
                    var content = $"{statements[0].Trim().TrimEnd(';')};{Environment.NewLine}{Environment.NewLine}";
                    WriteToFile(content);
                }
                PostDataStatements.AddRange(statements.Skip(1));
            });
            return true;
        }

        /// <summary>
        /// Excel has no text stream, so the progress window and this window are closed on the UI
        /// thread. The Excel queue is disposed on a pool thread so that the UI thread does not run
        /// the disposal. A transfer is marked complete only if it was not cancelled.
        /// </summary>
        private void FinishExport()
        {
            if (ExportType == ExportType.EXCEL)
            {
                var queueToDispose = ExcelQueue;
                ExcelQueue = null;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressBar.Close();
                    this.Close();
                    _ = Task.Run(() => queueToDispose?.Dispose());
                    if (!ProgressBar.IsCancel)
                    {
                        ProgressBar.CompleteTransfer();
                    }
                }));
                return;
            }

            // For text formats, the close is queued behind every pending write, so the file is
            // complete before the window closes.
            WriteQueue.Enqueue(() =>
            {
                StreamWritter?.Close();
                StreamWritter = null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.Close();
                    if (!ProgressBar.IsCancel)
                    {
                        ProgressBar.CompleteTransfer();
                    }
                });
            });
        }

        /// <summary>
        /// Waits for room in the Excel queue, then queues a copy of the batch. The row counter and
        /// progress are updated inside the queued action, so they count only rows actually written.
        /// </summary>
        private void QueueExcelRows(List<RowInterface> rows)
        {
            if (rows.Count == 0 || ProgressBar.IsCancel) return;

            try
            {
                WaitForExcelQueueCapacity();

                if (ProgressBar.IsCancel) return;
                var rowsToWrite = new List<RowInterface>(rows);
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

        /// <summary>
        /// Blocks until the Excel queue has room or IsCancel is set; any error cancels the export.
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
        /// Logs the error, sets IsCancel, cancels the Excel queue and reports the error on the UI
        /// thread.
        /// </summary>
        private void HandleExcelExportError(string message, Exception ex)
        {
            AppDelegate.Logger($"{message}: {ex}");
            ProgressBar.IsCancel = true;
            ExcelQueue?.Cancel();
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressBar.ReportError($"Export failed: {ex.Message}");
            });
        }

        /// <summary>
        /// Clicking a table row ticks all three boxes if any is unticked, or unticks all three if
        /// all are ticked.
        /// </summary>
        private void OnTreeViewItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Grid)) return;
            if (!((sender as Grid).DataContext is ExportItem item)) return;
            if (!item.IncludeData || !item.IncludeStructure || !item.IncludeDrop)
            {
                item.IncludeData = true;
                item.IncludeDrop = true;
                item.IncludeStructure = true;
            } else
            {
                item.IncludeData = false;
                item.IncludeDrop = false;
                item.IncludeStructure = false;
            }
        }

        /// <summary>
        /// A group checkbox applies the change to every table currently loaded in that group, and
        /// an item checkbox to its own table.
        /// </summary>
        private void ItemsTreeItem_IncludeStructureToggled(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox checkBox)) return;
            if (checkBox.DataContext is ExportItem item)
            {
                SetItemInclude(item.Ref, checkBox.IsChecked ?? false, ref IncludeStructureKeys);
            }
            if (checkBox.DataContext is ExportGroup group)
            {
                foreach (var o in group.Items)
                {
                    SetItemInclude(o.Ref, checkBox.IsChecked ?? false, ref IncludeStructureKeys);
                }
            }
        }
        private void ItemsTreeItem_IncludeDropToggled(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox checkBox)) return;
            if (checkBox.DataContext is ExportItem item)
            {
                SetItemInclude(item.Ref, checkBox.IsChecked ?? false, ref IncludeDropKeys);
            }
            if (checkBox.DataContext is ExportGroup group)
            {
                foreach (var o in group.Items)
                {
                    SetItemInclude(o.Ref, checkBox.IsChecked ?? false, ref IncludeDropKeys);
                }
            }
        }

        private void ItemsTreeItem_IncludeDataToggled(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox checkBox)) return;
            if (checkBox.DataContext is ExportItem item)
            {
                SetItemInclude(item.Ref, checkBox.IsChecked ?? false, ref IncludeDataKeys);
            }
            if (checkBox.DataContext is ExportGroup group)
            {
                foreach (var o in group.Items)
                {
                    SetItemInclude(o.Ref, checkBox.IsChecked ?? false, ref IncludeDataKeys);
                }
            }
        }

        /// <summary>
        /// Keys use the form "schema.name". Adding a key twice or removing a missing key changes
        /// nothing.
        /// </summary>
        private void SetItemInclude(SQLItem item, bool value, ref HashSet<string> aHashSet)
        {
            var key = item.Schema + "." + item.Name;
            if (value)
            {
                aHashSet.Add(key);
            }
            else
            {
                aHashSet.Remove(key);
            }
        }
    }
}
