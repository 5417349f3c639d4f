/*
 * Configures and previews a flow-canvas importer that loads a CSV, JSON or SQL file into a
 * database table, and switches the importer card between idle, progress, finished, cancelled and
 * error states. Saved settings come in through LoadObjectData and go out through GetImporterData,
 * while BuildImportConfig turns the active format's controls into a MetricsImporterConfig. File
 * previews and table-column lookups run asynchronously and return through RunOnUi, where
 * per-format version counters drop stale results and cache keys avoid rereading an unchanged file.
 * The CSV and JSON tabs share TargetSchema, and each draws a row of header combo boxes, one per
 * preview column, from which the column mapping is read. IsLoadingData and IsControlTreeReady gate
 * the change handlers so bulk updates and XAML loading do not start reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Utils;
using RalraRa;
using MelsaVel.Source.Windows.Workspace.Components;
using WinForms = System.Windows.Forms;
using SQLDriver = MelsaVel.Source.Models.SQLDriver;

namespace MelsaVel.Source.Windows.Metrics.Importer
{
    public partial class MetricsImporterController : UserControl, IFlowCanvasContent
    {
        /// <summary>
        /// The seven values share one integer space because they are stored as ComboBoxItem.Tag in
        /// the same matching combo box. Values 0–4 appear when importing into an existing table,
        /// and 5–6 appear when creating a new one. The match-column handlers send 5 and 6 to the
        /// map-type fields and every other value to the match-mode fields. GetImporterData saves
        /// whichever tag is selected as matching_strategy.
        /// </summary>
        private const int MatchColumnsByNameAndOrder = 0;
        private const int MatchColumnsByNameAndOrderCaseInsensitive = 1;
        private const int MatchColumnsByName = 2;
        private const int MatchColumnsByNameCaseInsensitive = 3;
        private const int MatchColumnsByOrder = 4;
        private const int AutoDetectColumnsDataType = 5;
        private const int CreateTableWithAllTextColumns = 6;

        /// <summary>
        /// Setting and MObject are shared with the hosting metrics view. This control writes
        /// trigger, refresh and pause state into Setting, and label, schema and column-mapping data
        /// into MObject.
        /// </summary>
        private readonly MetricsObjectSetting Setting;
        private readonly MetricsObject MObject;
        /// <summary>
        /// CSV and JSON have separate preview tables, so switching format tabs keeps the other
        /// format's loaded rows and header widths.
        /// </summary>
        private readonly TableContentV4 CsvTable;
        private readonly TableContentV4 JsonTable;
        /// <summary>
        /// One encoding list is bound to all three encoding combo boxes. Entries are selected by
        /// DisplayName, with "utf8" as the fallback entry.
        /// </summary>
        private readonly List<TextEncoding> Encodings;
        /// <summary>
        /// DatabaseSv keeps the last non-null service, so driver lookups in header rendering and
        /// insert options still work after the service is cleared. AppliedDatabaseSv and
        /// AppliedDatabaseScope record exactly what was last applied, null included, so
        /// UpdateDatabaseService can tell a real scope change from a repeated call.
        /// </summary>
        private DatabaseService DatabaseSv;
        private DatabaseService AppliedDatabaseSv;
        private string AppliedDatabaseScope = "";
        /// <summary>
        /// Becomes false once a null service is applied; while it is false, column loads are
        /// skipped and any late results are discarded.
        /// </summary>
        private bool HasActiveDatabaseService = true;
        /// <summary>
        /// Set only while the file dialog is open, so CloseEditing keeps the edit popup open while
        /// focus is in the dialog.
        /// </summary>
        private bool IsSelectingFile;
        private bool IsInteractingInEditPopup;
        /// <summary>
        /// Starts true so change handlers raised while the constructor fills the controls do
        /// nothing. SetupData and LoadObjectData set it around their bulk updates.
        /// </summary>
        private bool IsLoadingData = true;
        /// <summary>
        /// Each preview or column load takes the next value of its counter. Its result is applied
        /// only if the counter still holds that value when the result returns to the UI thread.
        /// </summary>
        private int CsvPreviewVersion;
        private int JsonPreviewVersion;
        private int SqlPreviewVersion;
        private int CsvColumnsVersion;
        private int JsonColumnsVersion;
        /// <summary>
        /// Cache keys built by CsvKey, JsonKey and SqlKey from the file path and reader settings.
        /// An Ensure*Preview call without force skips reloading when the key is unchanged.
        /// </summary>
        private string CsvPreviewKey = "";
        private string JsonPreviewKey = "";
        private string SqlPreviewKey = "";
        /// <summary>
        /// The full text shown in the SQL preview editor. BuildImportConfig passes it on and
        /// SafeModeQuery returns it.
        /// </summary>
        private string SqlPreview = "";
        private string FilePath = "";
        private MetricsImporterPreviewData CsvPreview;
        private MetricsImporterPreviewData JsonPreview;
        /// <summary>
        /// Columns of the selected target table, read from a one-row query. They fill the header
        /// combo boxes in match mode, and they are replaced by a new empty list whenever the table
        /// or schema is reset.
        /// </summary>
        private List<ColumnInterface> CsvTableColumns = new List<ColumnInterface>();
        private List<ColumnInterface> JsonTableColumns = new List<ColumnInterface>();
        /// <summary>
        /// One schema shared by the CSV and JSON pickers, so choosing a schema in either tab
        /// selects it in the other when it is listed there. GetImporterData also saves this value
        /// as target_table_schema.
        /// </summary>
        private string TargetSchema = "";
        private SQLItem CsvItem;
        private SQLItem JsonItem;
        /// <summary>
        /// The default match mode, 0, matches columns by name and order. The map types below
        /// default to auto-detecting column types.
        /// </summary>
        private int CsvMatchMode = 0;
        private int JsonMatchMode = 0;
        /// <summary>
        /// Sentinel values for the custom entries. Selecting one opens an input dialog instead of
        /// changing the preview, so these values are never used as a real delimiter or quote.
        /// </summary>
        private const string CustomDelimiterValue = "__melsavel_custom_delimiter__";
        private const string CustomQuoteValue = "__melsavel_custom_quote__";
        private int CsvMapType = AutoDetectColumnsDataType;
        private int JsonMapType = AutoDetectColumnsDataType;
        /// <summary>
        /// Raised when the stop button is pressed during an import; the subscriber decides how to
        /// stop it.
        /// </summary>
        internal event EventHandler StopImportRequested;

        /// <summary>
        /// The preview tables are created before InitializeComponent and inserted into their XAML
        /// containers after it, because the containers exist only once InitializeComponent has run.
        /// The editor is configured first, then SetupData fills in defaults.
        /// </summary>
        public MetricsImporterController(DatabaseService databaseSv, MetricsObjectSetting setting, MetricsObject mObject)
        {
            DatabaseSv = databaseSv;
            AppliedDatabaseSv = databaseSv;
            AppliedDatabaseScope = databaseSv.DatabaseName ?? "";
            Setting = setting;
            MObject = mObject;
            Encodings = MetricsImporterService.BuildEncodings();
            CsvTable = BuildPreviewTable(databaseSv);
            JsonTable = BuildPreviewTable(databaseSv);
            InitializeComponent();
            AddPreviewTable(CsvTableContainer, CsvTable);
            AddPreviewTable(JsonTableContainer, JsonTable);
            // The header combo boxes live in a separate scroll viewer above each table. Every
            // horizontal scroll of the table is mirrored there, which keeps each combo box over
            // its column.
            CsvTable.HorizontalScrollChanged += offset => CsvHeaderScrollViewer.ScrollToHorizontalOffset(offset);
            JsonTable.HorizontalScrollChanged += offset => JsonHeaderScrollViewer.ScrollToHorizontalOffset(offset);
            MetricsObjectView.AttachInspectableText(FilePathTbl);
            MetricsObjectView.AttachInspectableText(StatusTbl);
            MetricsObjectView.AttachCopyTextMenu(StatusTbl);
            MetricsObjectView.AttachInspectableText(RowsTbl);
            MetricsObjectView.AttachInspectableText(ImportingFileTbl);
            MetricsObjectView.AttachInspectableText(ImportingRowsTbl);
            SetupEditor();
            SetupData();
        }

        /// <summary>
        /// Applies a new or cleared database service. scopeChanged is true only for a non-null
        /// service that differs by reference or by database name. For example, the same service
        /// object whose DatabaseName went from "a" to "b" still counts as changed. A change or a
        /// null service drops the selected tables, their columns and the schema, so no target from
        /// the previous database remains.
        /// </summary>
        internal void UpdateDatabaseService(DatabaseService databaseSv)
        {
            string newScope = databaseSv?.DatabaseName ?? "";
            bool scopeChanged = databaseSv != null && (!ReferenceEquals(AppliedDatabaseSv, databaseSv) || AppliedDatabaseScope != newScope);
            AppliedDatabaseSv = databaseSv;
            AppliedDatabaseScope = newScope;
            HasActiveDatabaseService = databaseSv != null;
            if (databaseSv != null) DatabaseSv = databaseSv;
            if (scopeChanged || databaseSv == null)
            {
                CsvItem = null;
                JsonItem = null;
                CsvTableColumns = new List<ColumnInterface>();
                JsonTableColumns = new List<ColumnInterface>();
                // With a live service, the schema restarts at the service's default schema, which
                // LoadDatabaseResources then prefers when it refills the pickers.
                TargetSchema = databaseSv == null ? "" : MetricsImporterService.DefaultSchema(databaseSv);
            }
            // The fields above are updated even before the XAML elements exist, so a later
            // SetupData or LoadObjectData works with the new service.
            if (!IsControlTreeReady()) return;
            SqlEditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            SqlEditorController.QueryEditor.DatabaseSv = databaseSv;
            if (!HasActiveDatabaseService)
            {
                // Bumping the counters makes any column load still in flight fail its version
                // check, so it cannot refill the headers after the service was cleared.
                CsvPreviewVersion++;
                JsonPreviewVersion++;
                CsvColumnsVersion++;
                JsonColumnsVersion++;
                // Empty sources leave the schema and table pickers blank while no service is
                // active. RenderCsvHeader and RenderJsonHeader then rebuild the header rows from
                // the emptied column lists.
                CsvSchemaCbb.ItemsSource = Array.Empty<string>();
                JsonSchemaCbb.ItemsSource = Array.Empty<string>();
                CsvTableCbb.ItemsSource = Array.Empty<ComboBoxSQLItem>();
                JsonTableCbb.ItemsSource = Array.Empty<ComboBoxSQLItem>();
                RenderCsvHeader();
                RenderJsonHeader();
                return;
            }
            // Refills schemas and tables from the new service; it returns at once while
            // IsLoadingData is true.
            LoadDatabaseResources();
            RenderCsvHeader();
            RenderJsonHeader();
        }

        /// <summary>
        /// The SQL editor only displays the file's statements. It is read-only with current-query
        /// highlighting off, but still receives the database service for completion.
        /// </summary>
        private void SetupEditor()
        {
            // Any mouse press inside the popup marks it as in use, and ShouldKeepEditPopupOpen
            // checks this mark when something asks to close the popup.
            PopupContainer.PreviewMouseDown += (o, e) => HoldEditPopupOpenForInput();
            SqlEditorController.AutoCompletionSv.DatabaseSv = DatabaseSv;
            SqlEditorController.QueryEditor.DatabaseSv = DatabaseSv;
            SqlEditorController.QueryEditor.IsReadOnly = true;
            SqlEditorController.QueryEditor.EnableHighlightCurrentQuery = false;
            SqlEditorController.Container.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// Sets defaults for a new importer: the event trigger, the first tab, the first delimiter
        /// and quote, the "utf8" encoding, then the matching and insert options. IsLoadingData
        /// stays true throughout, so tab and combo box changes do not start previews or rewrite
        /// Setting through the change handlers. Once the flag is cleared, the format label, file
        /// path texts and trigger status are brought up to date.
        /// </summary>
        private void SetupData()
        {
            IsLoadingData = true;
            LabelTb.TextChanged += LabelChanged;
            TriggerCbb.SelectedIndex = 0;
            Setting.EventType = MetricsEventType.Event;
            Setting.RefreshRate = -1;
            FormatTabs.SelectedIndex = 0;
            LoadCsvOptions();
            LoadEncodings();
            LoadMatchingSources();
            LoadInsertOptions();
            LoadDatabaseResources();
            IsLoadingData = false;
            UpdateFormatPreview();
            UpdateFilePreview();
            UpdateStatusForTrigger();
        }

        /// <summary>
        /// Opens the edit popup only after the control is loaded, since its placement is computed
        /// from the window and screen position. The preview for the selected tab starts only when
        /// the popup opens, and the Ensure*Preview methods reuse a cached preview when nothing has
        /// changed.
        /// </summary>
        public void ShowEditing()
        {
            if (!IsLoaded) return;
            if (!EditPopup.IsOpen)
            {
                EditPopup.CustomPopupPlacementCallback = PopupPlacement;
                EditPopup.IsOpen = true;
                EnsurePreviewForCurrentFormat();
            }
        }

        /// <summary>
        /// The public close is not forced, so it is ignored while the user is clicking in or
        /// hovering over the popup. OkClick and DeleteClicked use the forced overload.
        /// </summary>
        public void CloseEditing()
        {
            CloseEditing(false);
        }

        /// <summary>
        /// The file-dialog check comes before the force check, so even a forced close leaves the
        /// popup open while a file is being picked.
        /// </summary>
        private void CloseEditing(bool force)
        {
            if (IsSelectingFile) return;
            if (!force && ShouldKeepEditPopupOpen()) return;
            EditPopup.IsOpen = false;
        }

        /// <summary>
        /// Marks the popup as in use for the current input. The flag is cleared through RunOnUi at
        /// Background priority.
        /// </summary>
        private void HoldEditPopupOpenForInput()
        {
            IsInteractingInEditPopup = true;
            RunOnUi(() => IsInteractingInEditPopup = false, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Keeps the popup only while it is open and either a press was just recorded or the
        /// pointer is over its content.
        /// </summary>
        private bool ShouldKeepEditPopupOpen()
        {
            return EditPopup.IsOpen && (IsInteractingInEditPopup || PopupContainer.IsMouseOver);
        }

        /// <summary>
        /// Restores a saved importer from its dictionary. Several keys are tried in order for each
        /// setting: per-format keys first, then shared ones, e.g. csv_delimiter before delimiter.
        /// Controls are set while IsLoadingData is true. The flag is cleared before the matching,
        /// insert and database loads, because LoadDatabaseResources does nothing while it is set.
        /// Schema, table, insert and matching choices are restored only after their item lists
        /// exist.
        /// </summary>
        public void LoadObjectData(Dictionary<string, object> data)
        {
            IsLoadingData = true;
            LabelTb.Text = data.ContainsKey("label") ? (data["label"]?.ToString() ?? "Importer") : "Importer";
            FilePath = data.ContainsKey("file_path") ? (data["file_path"]?.ToString() ?? "") : "";
            // ReadString stops at the first key present, so a null target_table_schema yields ""
            // without trying csv_schema.
            TargetSchema = ReadString(data, "", "target_table_schema", "csv_schema", "json_schema");

            // The format is parsed ignoring case, and its numeric value is used directly as the
            // tab index, so the enum order must match the tab order. For example, "JSON" and
            // "json" both select tab (int)MetricsImporterFormat.JSON. An unknown value selects the
            // first tab.
            if (data.ContainsKey("format") && Enum.TryParse(data["format"]?.ToString() ?? "", true, out MetricsImporterFormat format))
            {
                FormatTabs.SelectedIndex = (int)format;
            }
            else
            {
                FormatTabs.SelectedIndex = 0;
            }

            // Only the exact string "none" selects the manual trigger at index 1; any other or
            // missing value means the importer is event-triggered.
            if (data.ContainsKey("event_type") && data["event_type"]?.ToString() == "none")
            {
                TriggerCbb.SelectedIndex = 1;
                Setting.EventType = MetricsEventType.None;
            }
            else
            {
                TriggerCbb.SelectedIndex = 0;
                Setting.EventType = MetricsEventType.Event;
            }

            CsvFirstLineHeaderCb.IsChecked = ReadBool(data, true, "first_line_is_header", "csv_first_line_header");
            CsvCreateTableCb.IsChecked = ReadBool(data, false, "csv_create_table", "create_table");
            JsonCreateTableCb.IsChecked = ReadBool(data, false, "json_create_table", "create_table");
            // The delimiter and quote are stored as option values, such as "Tab" or a single
            // character. SelectCsvOption turns a raw tab or space into its word and adds unknown
            // single characters as custom entries.
            SelectCsvOption(CsvDelimiterCbb, ReadString(data, ",", "csv_delimiter", "delimiter"), true);
            SelectCsvOption(CsvQuoteCbb, ReadString(data, "\"", "csv_quote", "quote"), false);
            SelectEncoding(CsvEncodingCbb, ReadString(data, "utf8", "csv_encoding", "encoding"));
            SelectEncoding(SqlEncodingCbb, ReadString(data, "utf8", "sql_encoding", "encoding"));
            SelectEncoding(JsonEncodingCbb, ReadString(data, "utf8", "json_encoding", "encoding"));
            IsLoadingData = false;
            LoadMatchingSources();
            LoadInsertOptions();
            LoadDatabaseResources();
            // Schemas must already be loaded for this call, since the saved schema is selected
            // only if the schema combo box lists it.
            RestoreSchemaAndTable(data, new[] { "csv_schema", "target_table_schema" }, new[] { "csv_table", "target_table_name" }, CsvSchemaCbb, CsvTableCbb, ref CsvItem);
            RestoreSchemaAndTable(data, new[] { "json_schema", "target_table_schema" }, new[] { "json_table", "target_table_name" }, JsonSchemaCbb, JsonTableCbb, ref JsonItem);
            SelectInsertOption(CsvInsertOptionCbb, ReadInsertOption(data, "csv_insert_option", "duplicate_policy"));
            SelectInsertOption(JsonInsertOptionCbb, ReadInsertOption(data, "json_insert_option", "duplicate_policy"));
            // SelectMatching looks for the saved tag only among the items built for the current
            // create-table state. With create table off, a saved 5 or 6 is not listed, so the
            // previous selection stays.
            SelectMatching(CsvMatchColumnCbb, ReadString(data, "", "csv_match_columns", "matching_strategy"));
            SelectMatching(JsonMatchColumnCbb, ReadString(data, "", "json_match_columns", "matching_strategy"));
            // The create-table checkboxes were set while loading, so the table pickers' enabled
            // state is applied here.
            SyncCreateTableControlStates();
            UpdateFormatPreview();
            UpdateFilePreview();
            UpdateStatusForTrigger();
            EnsurePreviewForCurrentFormat();
        }

        /// <summary>
        /// Builds the dictionary saved for this importer, taking values only from the active
        /// format's controls. For SQL, create_table is false, matching is 0, the policy is
        /// SQLOnDuplicate.ERROR, and no schema or table is saved. The schema comes from
        /// TargetSchema first, then the current tab's picker, then the other tab's picker.
        /// Delimiter and quote are saved as option values, e.g. "Tab" rather than a tab character,
        /// which LoadObjectData reads back.
        /// </summary>
        public Dictionary<string, object> GetImporterData()
        {
            MetricsImporterFormat format = CurrentFormat();
            bool isJson = format == MetricsImporterFormat.JSON;
            bool isSql = format == MetricsImporterFormat.SQL;
            string schema = FirstNonEmpty(TargetSchema, SelectedSchema(isJson ? JsonSchemaCbb : CsvSchemaCbb), SelectedSchema(isJson ? CsvSchemaCbb : JsonSchemaCbb));
            // Create-table mode is on if the checkbox is checked, the table picker is disabled, or
            // a map-type tag is selected; see IsCreateTableMode.
            bool createTable = isJson ? IsCreateTableMode(JsonCreateTableCb, JsonTableCbb, JsonMatchColumnCbb) : !isSql && IsCreateTableMode(CsvCreateTableCb, CsvTableCbb, CsvMatchColumnCbb);
            // tableName carries the schema value, which is saved as target_table_schema. The table
            // itself comes from targetItemName.
            string tableName = isSql ? "" : schema;
            string targetItemName = isJson ? (JsonItem?.Name ?? "") : (isSql ? "" : (CsvItem?.Name ?? ""));
            int matchingStrategy = isJson ? SelectedMatchingInt(JsonMatchColumnCbb) : (isSql ? 0 : SelectedMatchingInt(CsvMatchColumnCbb));
            // The enum is saved as its integer value, and ReadInsertOption converts the integer
            // back to a name when loading.
            int onDuplicate = (int)(isJson ? SelectedOnDuplicate(JsonInsertOptionCbb) : (isSql ? SQLOnDuplicate.ERROR : SelectedOnDuplicate(CsvInsertOptionCbb)));
            string encodingName = isSql ? SelectedEncodingName(SqlEncodingCbb) : (isJson ? SelectedEncodingName(JsonEncodingCbb) : SelectedEncodingName(CsvEncodingCbb));
            return new Dictionary<string, object>
            {
                { "type", "importer" },
                { "label", string.IsNullOrWhiteSpace(LabelTb.Text) ? "Importer" : LabelTb.Text },
                { "event_type", MeticsEventTypeExtension.ToMetricsEventString(Setting.EventType) },
                { "refresh_rate", Setting.RefreshRate },
                { "file_path", FilePath },
                { "format", format.ToString().ToLowerInvariant() },
                { "first_line_is_header", CsvFirstLineHeaderCb.IsChecked ?? false },
                { "create_table", createTable },
                { "delimiter", SelectedCsvOptionValue(CsvDelimiterCbb, ",") },
                { "quote", SelectedCsvOptionValue(CsvQuoteCbb, "\"") },
                { "encoding", encodingName },
                { "target_table_schema", tableName },
                { "target_table_name", targetItemName },
                { "matching_strategy", matchingStrategy },
                { "duplicate_policy", onDuplicate },
                { "column_mapping", ReadColumnMapping() },
                { "pause_refresh", Setting.StopRefresh }
            };
        }

        /// <summary>
        /// Collects everything the import needs for the active format into a MetricsImporterConfig.
        /// Lists are copied with ToList, so later edits or reloads in the UI do not change a config
        /// already in use. The mapping comes from the header combo boxes in child order;
        /// RenderHeader adds one per preview column. The JSON branch passes the preview's scan
        /// result as CachedJson. The SQL branch carries only the file, the encoding and the preview
        /// text. Any other format is treated as CSV.
        /// </summary>
        internal MetricsImporterConfig BuildImportConfig()
        {
            MetricsImporterFormat format = CurrentFormat();
            if (format == MetricsImporterFormat.JSON)
            {
                bool createTable = IsCreateTableMode(JsonCreateTableCb, JsonTableCbb, JsonMatchColumnCbb);
                return new MetricsImporterConfig
                {
                    Format = format,
                    FilePath = FilePath,
                    Encoding = SelectedEncoding(JsonEncodingCbb),
                    EncodingName = SelectedEncodingName(JsonEncodingCbb),
                    SourceColumns = JsonPreview?.Columns.ToList() ?? new List<ColumnInterface>(),
                    PreviewRows = JsonPreview?.Rows.ToList() ?? new List<RowInterface>(),
                    CreateTable = createTable,
                    Schema = SelectedSchema(JsonSchemaCbb),
                    Item = JsonItem,
                    TableColumns = JsonTableColumns.ToList(),
                    MappingIndices = ReadHeaderIndices(JsonHeaderGrid, createTable),
                    MappingValues = ReadHeaderValues(JsonHeaderGrid),
                    MatchMode = JsonMatchMode,
                    MapType = JsonMapType,
                    OnDuplicate = SelectedOnDuplicate(JsonInsertOptionCbb),
                    CachedJson = JsonPreview?.JsonScan
                };
            }
            if (format == MetricsImporterFormat.SQL)
            {
                return new MetricsImporterConfig
                {
                    Format = format,
                    FilePath = FilePath,
                    Encoding = SelectedEncoding(SqlEncodingCbb),
                    EncodingName = SelectedEncodingName(SqlEncodingCbb),
                    SqlPreviewText = SqlPreview
                };
            }
            bool createCsvTable = IsCreateTableMode(CsvCreateTableCb, CsvTableCbb, CsvMatchColumnCbb);
            return new MetricsImporterConfig
            {
                Format = format,
                FilePath = FilePath,
                Encoding = SelectedEncoding(CsvEncodingCbb),
                EncodingName = SelectedEncodingName(CsvEncodingCbb),
                CsvDelimiter = SelectedDelimiter(),
                CsvQuote = SelectedQuote(),
                CsvFirstLineIsHeader = CsvFirstLineHeaderCb.IsChecked ?? false,
                SourceColumns = CsvPreview?.Columns.ToList() ?? new List<ColumnInterface>(),
                PreviewRows = CsvPreview?.Rows.ToList() ?? new List<RowInterface>(),
                CreateTable = createCsvTable,
                Schema = SelectedSchema(CsvSchemaCbb),
                Item = CsvItem,
                TableColumns = CsvTableColumns.ToList(),
                MappingIndices = ReadHeaderIndices(CsvHeaderGrid, createCsvTable),
                MappingValues = ReadHeaderValues(CsvHeaderGrid),
                MatchMode = CsvMatchMode,
                MapType = CsvMapType,
                OnDuplicate = SelectedOnDuplicate(CsvInsertOptionCbb)
            };
        }

        /// <summary>
        /// Returns the text shown when the import runs in safe mode. For the SQL format this is the
        /// loaded SQL itself. For CSV, JSON or an empty SQL preview, it is a single SQL comment
        /// line naming the import.
        /// </summary>
        internal string SafeModeQuery()
        {
            switch (CurrentFormat())
            {
                case MetricsImporterFormat.SQL: return string.IsNullOrWhiteSpace(SqlPreview) ? "-- " + Localizer.Localized("Import_sql") : SqlPreview;
                case MetricsImporterFormat.JSON: return "-- " + Localizer.Localized("Import_json");
                default: return "-- " + Localizer.Localized("Import_csv");
            }
        }

        /// <summary>
        /// Switches back to the normal card with a loading status and the warning accent on the
        /// pause button, ahead of the import starting.
        /// </summary>
        public void PrepareForImport()
        {
            ShowNormal();
            StatusTbl.Text = Localizer.Localized("Loading_dots");
            RowsTbl.Text = "";
            PauseBtn.Foreground = (Brush)ColorUtils.GetResource("LegacyWarningAccentBrush");
        }

        /// <summary>
        /// The idle status reflects the trigger: the success accent and waiting text for the event
        /// trigger, and the secondary color with manual text otherwise.
        /// </summary>
        public void ShowIdle()
        {
            ShowNormal();
            PauseBtn.Foreground = (Brush)(Setting.EventType == MetricsEventType.Event ? ColorUtils.GetResource("LegacySuccessAccentBrush") : ColorUtils.GetResource("SecondaryTextBrush"));
            RowsTbl.Text = "";
            UpdateStatusForTrigger();
        }

        /// <summary>
        /// Swaps the card for the progress view. The count starts at "0 statements" for SQL and "0
        /// rows" otherwise, and the bar stays indeterminate until ShowNormal runs.
        /// </summary>
        public void ShowImporting(string filePath)
        {
            Container.Visibility = Visibility.Hidden;
            ImportingContainer.Visibility = Visibility.Visible;
            ImportingFileTbl.Text = filePath;
            ImportingFileTbl.ToolTip = filePath;
            ImportingRowsTbl.Text = FormatCount(0, CurrentFormat() == MetricsImporterFormat.SQL ? "statements" : "rows");
            ImportProgressBar.IsIndeterminate = true;
        }

        /// <summary>
        /// Called as the import advances. The unit passes through FormatCount, so a count of 1
        /// drops the trailing s.
        /// </summary>
        public void UpdateImportProgress(long count, string unit)
        {
            ImportingRowsTbl.Text = FormatCount(count, unit);
        }

        /// <summary>
        /// Shows the full path in the tooltip and a shortened one in the text; the status names
        /// only the file part.
        /// </summary>
        public void ShowImported(string filePath, long count, string unit)
        {
            ShowNormal();
            PauseBtn.Foreground = (Brush)ColorUtils.GetResource("LegacyWarningAccentBrush");
            FilePathTbl.Text = TrimPath(filePath);
            FilePathTbl.ToolTip = filePath;
            StatusTbl.Text = "Imported " + Path.GetFileName(filePath);
            RowsTbl.Text = FormatCount(count, unit);
        }

        public void ShowCancelled()
        {
            ShowNormal();
            PauseBtn.Foreground = (Brush)ColorUtils.GetResource("LegacySuccessAccentBrush");
            StatusTbl.Text = Localizer.Localized("Import_cancelled");
            RowsTbl.Text = "";
        }

        /// <summary>
        /// The pause button gets a resource reference rather than a fixed brush, so its color
        /// follows changes to that resource. An empty message shows "Error", and the state text
        /// goes where the row count normally appears.
        /// </summary>
        public void ShowMessage(string message, string state = "Error")
        {
            ShowNormal();
            PauseBtn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MetricsDisableStatusColorBrush");
            StatusTbl.Text = string.IsNullOrWhiteSpace(message) ? "Error" : message;
            RowsTbl.Text = state;
        }

        /// <summary>
        /// The combo boxes hold CsvImportOption entries with SelectedValuePath set to Value, so
        /// SelectedValue is the stored value rather than the display text. "Tab" and "Space" are
        /// words for the tab and space characters, translated by GetDelimiter and GetQuote. The
        /// Separator only divides the list from the custom entry.
        /// </summary>
        private void LoadCsvOptions()
        {
            CsvDelimiterCbb.SelectedValuePath = nameof(CsvImportOption.Value);
            CsvDelimiterCbb.ItemsSource = new List<object>
            {
                new CsvImportOption(",", ","),
                new CsvImportOption(";", ";"),
                new CsvImportOption("Tab", "Tab"),
                new Separator(),
                new CsvImportOption(Localizer.Localized("Custom_delimiter_dots"), CustomDelimiterValue)
            };
            CsvDelimiterCbb.SelectedValue = ",";
            CsvQuoteCbb.SelectedValuePath = nameof(CsvImportOption.Value);
            CsvQuoteCbb.ItemsSource = new List<object>
            {
                new CsvImportOption("\"", "\""),
                new CsvImportOption("'", "'"),
                new CsvImportOption("Space", "Space"),
                new Separator(),
                new CsvImportOption(Localizer.Localized("Custom_quote_dots"), CustomQuoteValue)
            };
            CsvQuoteCbb.SelectedValue = "\"";
        }

        /// <summary>
        /// All three combo boxes share one list, and each starts on the "utf8" entry.
        /// </summary>
        private void LoadEncodings()
        {
            CsvEncodingCbb.ItemsSource = Encodings;
            SqlEncodingCbb.ItemsSource = Encodings;
            JsonEncodingCbb.ItemsSource = Encodings;
            SelectEncoding(CsvEncodingCbb, "utf8");
            SelectEncoding(SqlEncodingCbb, "utf8");
            SelectEncoding(JsonEncodingCbb, "utf8");
        }

        private void LoadMatchingSources()
        {
            BuildMatchingSource(CsvMatchColumnCbb, CsvCreateTableCb.IsChecked ?? false);
            BuildMatchingSource(JsonMatchColumnCbb, JsonCreateTableCb.IsChecked ?? false);
        }

        /// <summary>
        /// Rebuilds the items of one matching combo box for the current create-table state and
        /// tries to keep the selected tag. For example, with tag 2 selected and create table turned
        /// on, the new items carry tags 5 and 6. Nothing matches, so the first item, auto-detect,
        /// is selected.
        /// </summary>
        private void BuildMatchingSource(ComboBox comboBox, bool createTable)
        {
            if (comboBox == null) return;
            string selected = SelectedMatching(comboBox);
            comboBox.Items.Clear();
            if (createTable)
            {
                comboBox.Items.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = AutoDetectColumnsDataType }, "Auto_detect_Columns_data_type"));
                comboBox.Items.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = CreateTableWithAllTextColumns }, "Create_table_with_all_text_Columns"));
            }
            else
            {
                comboBox.Items.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MatchColumnsByNameAndOrder }, "Match_Columns_by_Name_and_Order"));
                comboBox.Items.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MatchColumnsByNameAndOrderCaseInsensitive }, "Match_Columns_by_Name_and_Order_Case_insensitive"));
                comboBox.Items.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MatchColumnsByName }, "Match_Columns_by_Name"));
                comboBox.Items.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MatchColumnsByNameCaseInsensitive }, "Match_Columns_by_Name_Case_insensitive"));
                comboBox.Items.Add(Localizer.SetLocalizedContent(new ComboBoxItem { Tag = MatchColumnsByOrder }, "Match_Columns_by_Order"));
            }
            SelectMatching(comboBox, selected);
            if (comboBox.SelectedIndex < 0) comboBox.SelectedIndex = 0;
        }

        private void LoadInsertOptions()
        {
            BuildInsertOptionSource(CsvInsertOptionCbb, CsvInsertOptionLabel);
            BuildInsertOptionSource(JsonInsertOptionCbb, JsonInsertOptionLabel);
        }

        /// <summary>
        /// The insert choices depend on the driver: three for SQLDriver.MySQL, two for
        /// SQLDriver.PostgreSQL, and none for any other driver. With no items, the combo box and
        /// its label collapse, and SelectedOnDuplicate falls back to SQLOnDuplicate.ERROR. The
        /// previous choice is kept by enum name when the new list still has it; otherwise the first
        /// item is taken.
        /// </summary>
        private void BuildInsertOptionSource(ComboBox comboBox, TextBlock label)
        {
            if (comboBox == null || label == null) return;
            string selected = SelectedInsertOption(comboBox);
            comboBox.Items.Clear();
            if (DatabaseSv.database?.Driver() == SQLDriver.MySQL)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = "STOP ON ERROR", DataContext = SQLOnDuplicate.ERROR });
                comboBox.Items.Add(new ComboBoxItem { Content = "REPLACE", DataContext = SQLOnDuplicate.REPLACE });
                comboBox.Items.Add(new ComboBoxItem { Content = "UPDATE ON DUPLICATE", DataContext = SQLOnDuplicate.UPDATE });
            }
            else if (DatabaseSv.database?.Driver() == SQLDriver.PostgreSQL)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = "STOP ON ERROR", DataContext = SQLOnDuplicate.ERROR });
                comboBox.Items.Add(new ComboBoxItem { Content = "UPDATE ON DUPLICATE", DataContext = SQLOnDuplicate.UPDATE });
            }
            comboBox.Visibility = comboBox.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = comboBox.Visibility;
            SelectInsertOption(comboBox, selected);
            if (comboBox.SelectedIndex < 0 && comboBox.Items.Count > 0) comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Refills the schema and table pickers for both formats from DatabaseSv. Each picker
        /// prefers TargetSchema, then its own current choice, then the other format's, so both tabs
        /// usually show the same schema. TargetSchema is then rewritten from what was actually
        /// selected, CSV first, in case the preferred schema no longer exists.
        /// </summary>
        private void LoadDatabaseResources()
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            string csvSchema = FirstNonEmpty(TargetSchema, SelectedSchema(CsvSchemaCbb), SelectedSchema(JsonSchemaCbb));
            string jsonSchema = FirstNonEmpty(TargetSchema, SelectedSchema(JsonSchemaCbb), SelectedSchema(CsvSchemaCbb));
            LoadSchemas(CsvSchemaCbb, csvSchema);
            LoadSchemas(JsonSchemaCbb, jsonSchema);
            TargetSchema = FirstNonEmpty(SelectedSchema(CsvSchemaCbb), SelectedSchema(JsonSchemaCbb));
            LoadTables(CsvTableCbb, SelectedSchema(CsvSchemaCbb), CsvItem);
            LoadTables(JsonTableCbb, SelectedSchema(JsonSchemaCbb), JsonItem);
            LoadInsertOptions();
            SyncCreateTableControlStates();
        }

        private void SyncCreateTableControlStates()
        {
            // The table picker is disabled while create table is checked. IsCreateTableMode also
            // reads a disabled picker as create-table mode.
            if (!IsControlTreeReady()) return;
            CsvTableCbb.IsEnabled = !(CsvCreateTableCb.IsChecked ?? false);
            JsonTableCbb.IsEnabled = !(JsonCreateTableCb.IsChecked ?? false);
        }

        /// <summary>
        /// The change handler is detached while the items are replaced, so refilling the list does
        /// not run the schema-changed logic that resets tables. A schema is reselected only if it
        /// is listed; otherwise the first schema is taken, and an empty list leaves nothing
        /// selected.
        /// </summary>
        private void LoadSchemas(ComboBox comboBox, string selected)
        {
            if (comboBox == null) return;
            if (comboBox == CsvSchemaCbb) comboBox.SelectionChanged -= CsvSchemaChanged; else comboBox.SelectionChanged -= JsonSchemaChanged;
            comboBox.ItemsSource = MetricsImporterService.BuildSchemas(DatabaseSv);
            // Items.Contains compares against the schema strings produced by BuildSchemas.
            if (!string.IsNullOrWhiteSpace(selected) && comboBox.Items.Contains(selected)) comboBox.SelectedItem = selected;
            else if (comboBox.Items.Count > 0) comboBox.SelectedIndex = 0;
            if (comboBox == CsvSchemaCbb) comboBox.SelectionChanged += CsvSchemaChanged; else comboBox.SelectionChanged += JsonSchemaChanged;
        }

        /// <summary>
        /// Fills a table picker for one schema. It reselects the given table by name and schema
        /// when present, otherwise the first table. The chosen item is written to CsvItem or
        /// JsonItem, and an empty list clears the matching column list. Handlers are detached
        /// during the refill and reattached before the column load starts, so this method starts
        /// the load once and the table-changed handler does not start another.
        /// </summary>
        private void LoadTables(ComboBox comboBox, string schema, SQLItem selected)
        {
            if (comboBox == null) return;
            if (comboBox == CsvTableCbb) comboBox.SelectionChanged -= CsvTableChanged; else comboBox.SelectionChanged -= JsonTableChanged;
            var tables = MetricsImporterService.BuildTables(DatabaseSv, schema);
            comboBox.ItemsSource = tables;
            if (selected != null) comboBox.SelectedItem = tables.FirstOrDefault(item => item.Item?.Name == selected.Name && item.Item?.Schema == selected.Schema);
            // When the list is empty, index 0 cannot be selected, so SelectedIndex stays -1 and
            // the item below is null.
            if (comboBox.SelectedIndex < 0) comboBox.SelectedIndex = 0;
            SQLItem item = (comboBox.SelectedItem as ComboBoxSQLItem)?.Item;
            if (comboBox == CsvTableCbb)
            {
                CsvItem = item;
                if (item == null) CsvTableColumns = new List<ColumnInterface>();
            }
            else
            {
                JsonItem = item;
                if (item == null) JsonTableColumns = new List<ColumnInterface>();
            }
            if (comboBox == CsvTableCbb) comboBox.SelectionChanged += CsvTableChanged; else comboBox.SelectionChanged += JsonTableChanged;
            if (item != null)
            {
                LoadTableColumnsAsync(item, comboBox == CsvTableCbb);
            }
        }

        /// <summary>
        /// Loads a target table's column names by running a one-row query through the service's
        /// queue and reading the result's columns. A non-zero status or an exception leaves the
        /// list empty, and exceptions are logged. A missing table or a cleared service empties the
        /// list and redraws the header at once.
        /// </summary>
        private async void LoadTableColumnsAsync(SQLItem item, bool isCsv)
        {
            if (item == null || !HasActiveDatabaseService)
            {
                if (isCsv) CsvTableColumns = new List<ColumnInterface>();
                else JsonTableColumns = new List<ColumnInterface>();
                if (isCsv) RenderCsvHeader(); else RenderJsonHeader();
                return;
            }
            // Table column loads have their own counter, so a file preview does not discard them.
            // Only the column load that bumped it last has its result applied.
            int version = isCsv ? ++CsvColumnsVersion : ++JsonColumnsVersion;
            // The service is captured so the result can be discarded if another service is applied
            // before the query finishes.
            DatabaseService databaseSv = DatabaseSv;
            List<ColumnInterface> columns = new List<ColumnInterface>();
            try
            {
                await databaseSv.Queue.Enqueue(() =>
                {
                    // FetchRowQuery with 1 asks for a single row; only the result's column
                    // metadata is used.
                    QueryResultInterface result = databaseSv.ExecuteQuery(databaseSv.FetchRowQuery(item, 1));
                    if (result != null && result.Status == 0) columns = result.Columns ?? new List<ColumnInterface>();
                });
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Metrics importer table preview failed: " + ex.Message);
                columns = new List<ColumnInterface>();
            }
            RunOnUi(() =>
            {
                // The result is dropped if the service was cleared or replaced while the query
                // ran.
                if (!HasActiveDatabaseService || !ReferenceEquals(DatabaseSv, databaseSv)) return;
                if (isCsv)
                {
                    if (version != CsvColumnsVersion) return;
                    CsvTableColumns = columns;
                    RenderCsvHeader();
                }
                else
                {
                    if (version != JsonColumnsVersion) return;
                    JsonTableColumns = columns;
                    RenderJsonHeader();
                }
            });
        }

        /// <summary>
        /// Starts or reuses the preview for the selected tab only; other formats load when their
        /// tab is chosen.
        /// </summary>
        private void EnsurePreviewForCurrentFormat()
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            var format = CurrentFormat();
            if (format == MetricsImporterFormat.SQL) EnsureSqlPreview();
            else if (format == MetricsImporterFormat.JSON) EnsureJsonPreview();
            else EnsureCsvPreview();
        }

        /// <summary>
        /// Loads the first rows of the CSV file in the background, shows them in CsvTable, and then
        /// draws the header combo boxes. Without force, an unchanged key and an existing preview
        /// only redraw the header, so reopening the popup does not reread the file. The encoding,
        /// quote, delimiter and header flag are read on the UI thread before Task.Run, since WPF
        /// controls may only be read from the thread that owns them.
        /// </summary>
        private void EnsureCsvPreview(bool force = false)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            string nextKey = CsvKey();
            if (!force && nextKey == CsvPreviewKey && CsvPreview != null) { RenderCsvHeader(); return; }
            CsvPreviewKey = nextKey;
            CsvPreview = null;
            ClearCsvPreview();
            // A missing or deleted file leaves the cleared empty state, and no background work
            // starts.
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath)) return;
            int version = ++CsvPreviewVersion;
            Encoding encoding = SelectedEncoding(CsvEncodingCbb);
            char quote = SelectedQuote();
            string delimiter = SelectedDelimiter();
            bool header = CsvFirstLineHeaderCb.IsChecked ?? false;
            System.Threading.Tasks.Task.Run(() =>
            {
                MetricsImporterPreviewData preview = null;
                string errorMessage = null;
                try { preview = MetricsImporterService.LoadCsvPreview(FilePath, encoding, quote, delimiter, header); }
                catch (Exception ex)
                {
                    AppDelegate.Logger($"Metrics importer CSV preview failed: {ex}");
                    errorMessage = ex.Message;
                    preview = null;
                }
                RunOnUi(() =>
                {
                    // A newer preview request has bumped the counter since this one started, so
                    // this result is stale and is ignored.
                    if (version != CsvPreviewVersion) return;
                    // A read error is shown in the empty-state text; a file that yields no columns
                    // shows the default empty text.
                    if (!string.IsNullOrWhiteSpace(errorMessage)) { ClearCsvPreview(errorMessage); return; }
                    if (preview == null || preview.Columns.Count == 0) { ClearCsvPreview(); return; }
                    CsvPreview = preview;
                    CsvEmptyStateTbl.Visibility = Visibility.Hidden;
                    CsvFileSummaryTbl.Text = MetricsImporterService.FileSummary(FilePath);
                    CsvTable.CleanUpData();
                    // The fixed header width of 110 matches the 110 fallback width that
                    // RenderHeader uses for columns the table does not report.
                    CsvTable.IsFixedHeaderWidth = true;
                    CsvTable.FixedHeaderWidth = 110;
                    CsvTable.AppendData(preview.Columns, preview.Rows);
                    // The header is drawn only when the table has finished loading, so
                    // GetColumnWidth returns the widths of the new columns.
                    CsvTable.FinishLoadingData(RenderCsvHeader);
                });
            });
        }

        /// <summary>
        /// Works like EnsureCsvPreview but for JSON, with an overlay showing load progress.
        /// Progress is created here on the UI thread, so its callbacks run on that thread, and each
        /// callback is ignored once a newer preview has started. A JsonImportException produces a
        /// detailed message from its row, column, line and position. Other exceptions are logged
        /// and shown with the generic invalid-file text.
        /// </summary>
        private void EnsureJsonPreview(bool force = false)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            string nextKey = JsonKey();
            if (!force && nextKey == JsonPreviewKey && JsonPreview != null) { RenderJsonHeader(); return; }
            JsonPreviewKey = nextKey;
            JsonPreview = null;
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath)) { ClearJsonPreview(); return; }
            ClearJsonPreview();
            int version = ++JsonPreviewVersion;
            Encoding encoding = SelectedEncoding(JsonEncodingCbb);
            ShowJsonOverlay(Localizer.Localized("Loading_dots") + " 0%", true, 0);
            var progress = new Progress<double>(value =>
            {
                if (version != JsonPreviewVersion) return;
                UpdateJsonOverlayProgress(value);
            });
            System.Threading.Tasks.Task.Run(() =>
            {
                MetricsImporterPreviewData preview = null;
                string errorMessage = null;
                try { preview = MetricsImporterService.LoadJsonPreview(FilePath, encoding, System.Threading.CancellationToken.None, progress); }
                catch (JsonImportException ex)
                {
                    // The exception can arrive without a path, so the path being previewed is
                    // filled in for the message.
                    if (ex.FilePath == null) ex.FilePath = FilePath;
                    errorMessage = BuildJsonLoadErrorMessage(ex);
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger($"Metrics importer JSON preview failed: {ex}");
                    errorMessage = Localizer.Localized("Invalid_json_file") + "\n\nError: " + ex.Message;
                    preview = null;
                }
                RunOnUi(() =>
                {
                    if (version != JsonPreviewVersion) return;
                    // Errors stay in the overlay, without a progress bar, in place of the
                    // empty-state text.
                    if (!string.IsNullOrWhiteSpace(errorMessage)) { ClearJsonPreview(); ShowJsonOverlay(errorMessage ?? "", false); return; }
                    // Shows "..." rather than the select-file prompt, because a file was chosen
                    // but held no columns.
                    if (preview == null || preview.Columns.Count == 0) { ClearJsonPreview("..."); return; }
                    JsonPreview = preview;
                    HideJsonOverlay();
                    JsonEmptyStateTbl.Visibility = Visibility.Hidden;
                    JsonFileSummaryTbl.Text = MetricsImporterService.FileSummary(FilePath);
                    JsonTable.CleanUpData();
                    JsonTable.IsFixedHeaderWidth = true;
                    JsonTable.FixedHeaderWidth = 110;
                    JsonTable.AppendData(preview.Columns, preview.Rows);
                    JsonTable.FinishLoadingData(RenderJsonHeader);
                });
            });
        }

        /// <summary>
        /// Loads the SQL text in the background into the read-only editor. Only the key is checked
        /// here, so an unchanged file and encoding never reload. A read error becomes empty text
        /// without a message. The summary is set before the file check, so a missing file still
        /// shows whatever FileSummary returns for the path.
        /// </summary>
        private void EnsureSqlPreview(bool force = false)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            string nextKey = SqlKey();
            if (!force && nextKey == SqlPreviewKey) return;
            SqlPreviewKey = nextKey;
            SqlPreview = "";
            SqlEditorController.SetText("");
            SqlFileSummaryTbl.Text = MetricsImporterService.FileSummary(FilePath);
            if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath)) return;
            int version = ++SqlPreviewVersion;
            Encoding encoding = SelectedEncoding(SqlEncodingCbb);
            System.Threading.Tasks.Task.Run(() =>
            {
                string statement = "";
                try { statement = MetricsImporterService.LoadSqlPreview(FilePath, encoding); } catch { statement = ""; }
                RunOnUi(() =>
                {
                    if (version != SqlPreviewVersion) return;
                    SqlPreview = statement;
                    SqlFileSummaryTbl.Text = MetricsImporterService.FileSummary(FilePath);
                    SqlEditorController.SetText(statement);
                });
            });
        }

        /// <summary>
        /// Both wrappers pass the current per-format state into RenderHeader. They are called after
        /// any change to the preview, the table columns, the create-table flag or the matching
        /// choice.
        /// </summary>
        private void RenderCsvHeader()
        {
            RenderHeader(CsvHeaderGrid, CsvTable, CsvPreview, CsvCreateTableCb.IsChecked ?? false, CsvTableColumns, CsvMatchMode, CsvMapType, CsvMatchResultTbl, "CSV");
        }

        private void RenderJsonHeader()
        {
            RenderHeader(JsonHeaderGrid, JsonTable, JsonPreview, JsonCreateTableCb.IsChecked ?? false, JsonTableColumns, JsonMatchMode, JsonMapType, JsonMatchResultTbl, "JSON");
        }

        /// <summary>
        /// Rebuilds one combo box per preview column above the table. All the combo boxes share one
        /// item list: "Do not import" at index 0, a Separator at 1, then either the driver's data
        /// types in create-table mode or the target table's column names. Each combo box starts on
        /// "Do not import" and is then set to the auto-mapped type or the column found by
        /// GetMatchedColumnNameAt. Old handlers are removed first, so the discarded combo boxes no
        /// longer raise HeaderColumnSelectionChanged.
        /// </summary>
        private void RenderHeader(Grid headerGrid, TableContentV4 table, MetricsImporterPreviewData preview, bool createTable, List<ColumnInterface> tableColumns, int matchMode, int mapType, TextBlock resultTbl, string formatName)
        {
            if (headerGrid == null || resultTbl == null) return;
            foreach (object child in headerGrid.Children)
            {
                if (child is ComboBox comboBox) comboBox.SelectionChanged -= HeaderColumnSelectionChanged;
            }
            headerGrid.Children.Clear();
            headerGrid.ColumnDefinitions.Clear();
            if (preview == null || preview.Columns.Count == 0)
            {
                resultTbl.Text = "...";
                return;
            }
            List<object> headerSource = new List<object> { Localizer.Localized("Do_not_import"), new Separator() };
            // When DatabaseSv has no database, the list holds just the two fixed entries, and each
            // combo box is disabled because Count is 2.
            if (createTable) headerSource.AddRange(DatabaseSv.database?.DataTypes() ?? new List<string>());
            else headerSource.AddRange(tableColumns.Select(col => col.Name));
            for (int i = 0; i < preview.Columns.Count; i++)
            {
                double width = i < table.ColumnCount ? table.GetColumnWidth(i) : 110;
                object selected = null;
                if (createTable)
                {
                    // CreateTableWithAllTextColumns maps every column to "text"; otherwise the
                    // type is guessed from the first preview row.
                    string value = mapType == CreateTableWithAllTextColumns ? "text" : AutoMapType(preview.Columns[i], preview.Rows);
                    // EnsureHeaderSourceValue may append the type to the shared list, so a type
                    // added for one column is offered in every combo box of this header.
                    selected = EnsureHeaderSourceValue(headerSource, value);
                }
                var cmb = new ComboBox
                {
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    ItemsSource = headerSource,
                    SelectedIndex = 0,
                    Width = width,
                    Height = 26,
                    IsEnabled = headerSource.Count > 2,
                    Style = TryFindResource("CSVImportHeaderComboBox") as Style
                };
                if (createTable)
                {
                    cmb.SelectedItem = selected;
                }
                else
                {
                    string matched = GetMatchedColumnNameAt(i, preview.Columns, tableColumns, matchMode);
                    // An empty match leaves "Do not import" selected. SelectedValue works here
                    // because the items are plain strings.
                    if (!string.IsNullOrWhiteSpace(matched)) cmb.SelectedValue = matched;
                }
                cmb.SelectionChanged += HeaderColumnSelectionChanged;
                Grid.SetColumn(cmb, i);
                // The grid column width equals the combo box width, which keeps each combo box
                // aligned with its table column.
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
                headerGrid.Children.Add(cmb);
            }
            UpdateMatchResult(headerGrid, preview.Columns.Count, tableColumns.Count, createTable, resultTbl, formatName);
        }

        /// <summary>
        /// Returns the CSV tab to its empty state. Without emptyText, it shows the prompt to pick a
        /// file when no path is set, and "..." otherwise.
        /// </summary>
        private void ClearCsvPreview(string emptyText = null)
        {
            CsvTable.CleanUpData();
            CsvHeaderGrid.Children.Clear();
            CsvHeaderGrid.ColumnDefinitions.Clear();
            CsvEmptyStateTbl.Visibility = Visibility.Visible;
            CsvEmptyStateTbl.Text = emptyText ?? (string.IsNullOrWhiteSpace(FilePath) ? Localizer.Localized("Select_CSV_file") : "...");
            CsvFileSummaryTbl.Text = string.IsNullOrWhiteSpace(FilePath) ? Localizer.Localized("Select_CSV_file") : MetricsImporterService.FileSummary(FilePath);
            CsvMatchResultTbl.Text = "...";
        }

        private void ClearJsonPreview(string emptyText = null)
        {
            JsonTable.CleanUpData();
            JsonHeaderGrid.Children.Clear();
            JsonHeaderGrid.ColumnDefinitions.Clear();
            HideJsonOverlay();
            JsonEmptyStateTbl.Visibility = Visibility.Visible;
            JsonEmptyStateTbl.Text = emptyText ?? (string.IsNullOrWhiteSpace(FilePath) ? Localizer.Localized("Select_JSON_file") : "...");
            JsonFileSummaryTbl.Text = string.IsNullOrWhiteSpace(FilePath) ? Localizer.Localized("Select_JSON_file") : MetricsImporterService.FileSummary(FilePath);
            JsonMatchResultTbl.Text = "...";
        }

        /// <summary>
        /// progress is a fraction, so 0.425 becomes 42.5 on the bar. The value is clamped to 0–100
        /// so out-of-range input cannot push the bar past its ends.
        /// </summary>
        private void ShowJsonOverlay(string message, bool showProgress, double progress = 0)
        {
            JsonEmptyStateTbl.Visibility = Visibility.Hidden;
            JsonOverlay.Visibility = Visibility.Visible;
            JsonOverlayProgressBar.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            JsonOverlayProgressBar.Value = Math.Max(0, Math.Min(100, progress * 100));
            JsonOverlayMessageTbl.Text = message;
        }

        private void HideJsonOverlay()
        {
            JsonOverlay.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Each update also forces the overlay and bar visible. The text shows the whole percent,
        /// e.g. 42 for 0.425.
        /// </summary>
        private void UpdateJsonOverlayProgress(double progress)
        {
            double percent = Math.Max(0, Math.Min(100, progress * 100));
            JsonOverlay.Visibility = Visibility.Visible;
            JsonOverlayProgressBar.Visibility = Visibility.Visible;
            JsonOverlayProgressBar.Value = percent;
            JsonOverlayMessageTbl.Text = $"{Localizer.Localized("Loading_dots")} {(int)percent}%";
        }

        /// <summary>
        /// Runs the action at once when already on the UI thread; otherwise queues it with the
        /// given priority. Nothing runs once the dispatcher is shutting down. TaskCanceledException
        /// and InvalidOperationException from the queueing call are ignored, so background loads
        /// that finish after the control is gone do not throw here.
        /// </summary>
        private void RunOnUi(Action action, System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Normal)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            if (Dispatcher.CheckAccess()) action();
            else
            {
                try
                {
                    Dispatcher.BeginInvoke(action, priority);
                }
                catch (System.Threading.Tasks.TaskCanceledException) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// The message is the title, a blank line, then the detail lines, joined with
        /// Environment.NewLine.
        /// </summary>
        private string BuildJsonLoadErrorMessage(JsonImportException ex)
        {
            List<string> lines = new List<string> { GetJsonLoadErrorTitle(ex) };
            string details = BuildJsonErrorDetails(ex);
            if (!String.IsNullOrWhiteSpace(details))
            {
                lines.Add("");
                lines.Add(details);
            }
            return String.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// A message beginning "Json_" is treated as a localization key. Otherwise a row number
        /// gives a row-specific title, and anything else gets the generic invalid-file text.
        /// </summary>
        private string GetJsonLoadErrorTitle(JsonImportException ex)
        {
            if (ex.Message.StartsWith("Json_", StringComparison.Ordinal))
            {
                return Localizer.Localized(ex.Message);
            }
            if (ex.RowNumber.HasValue)
            {
                return "Could not read JSON row " + FormatNumber(ex.RowNumber.Value) + ".";
            }
            return Localizer.Localized("Invalid_json_file");
        }

        /// <summary>
        /// Only the fields that are present are listed. LineNumber is shown plus one, so a stored 0
        /// appears as "Line: 1".
        /// </summary>
        private string BuildJsonErrorDetails(JsonImportException ex)
        {
            List<string> lines = new List<string>();
            if (!String.IsNullOrEmpty(ex.FilePath)) lines.Add("File: " + ex.FilePath);
            if (ex.RowNumber.HasValue) lines.Add("Row: " + FormatNumber(ex.RowNumber.Value));
            if (!String.IsNullOrEmpty(ex.ColumnName)) lines.Add("Column: " + ex.ColumnName);
            if (ex.LineNumber.HasValue) lines.Add("Line: " + FormatNumber(ex.LineNumber.Value + 1));
            if (ex.BytePositionInLine.HasValue) lines.Add("Byte position in line: " + FormatNumber(ex.BytePositionInLine.Value));
            lines.Add("Error: " + GetJsonOriginalMessage(ex));
            return String.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The inner exception's message is preferred as the underlying parser error. Key-like
        /// messages are localized, and OriginalMessage is the last fallback.
        /// </summary>
        private string GetJsonOriginalMessage(JsonImportException ex)
        {
            if (ex.InnerException != null && !String.IsNullOrEmpty(ex.InnerException.Message))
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
        /// Invariant N0 formatting gives group separators and no decimals: 12345 becomes "12,345"
        /// and 2.6 becomes "3".
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the summary under a header. The localization key is built from formatName, e.g.
        /// "CSV_0_columns_import_1_columns", so each format needs its own keys. Counted columns are
        /// combo boxes whose ReadHeaderIndex is above 1, meaning they are not set to "Do not
        /// import". Without create table and with no table columns, "..." is shown.
        /// </summary>
        private void UpdateMatchResult(Grid headerGrid, int sourceCount, int tableCount, bool createTable, TextBlock textBlock, string formatName)
        {
            if (headerGrid == null || textBlock == null) return;
            if (createTable)
            {
                int importedCount = CountImportColumns(headerGrid, createTable);
                textBlock.Text = string.Format(Localizer.Localized(formatName + "_0_columns_import_1_columns"), sourceCount, importedCount);
            }
            else if (tableCount > 0)
            {
                int matched = CountImportColumns(headerGrid, createTable);
                textBlock.Text = string.Format(Localizer.Localized(formatName + "_0_columns_table_1_columns_matched_2_columns"), sourceCount, tableCount, matched);
            }
            else
            {
                textBlock.Text = "...";
            }
        }

        /// <summary>
        /// A blank label is shown and saved as "Importer", the same default GetImporterData writes.
        /// </summary>
        private void LabelChanged(object sender, TextChangedEventArgs e)
        {
            string value = string.IsNullOrWhiteSpace(LabelTb.Text) ? "Importer" : LabelTb.Text;
            InputLabel.Text = value;
            MObject.Label = value;
        }

        /// <summary>
        /// SelectionChanged is a routed event that bubbles up from combo boxes inside the tabs.
        /// Only events whose source is FormatTabs itself are treated as a format switch.
        /// </summary>
        private void FormatSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, FormatTabs) || IsLoadingData || !IsControlTreeReady()) return;
            UpdateFormatPreview();
            EnsurePreviewForCurrentFormat();
        }

        /// <summary>
        /// The selected trigger item's DataContext holds the refresh rate. A rate of -1 means
        /// manual import, and any other number makes the importer event-driven. Items whose
        /// DataContext is not an integer are ignored.
        /// </summary>
        private void TriggerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            if (!(TriggerCbb.SelectedItem is ComboBoxItem selected)) return;
            if (!int.TryParse(selected.DataContext?.ToString() ?? "", out int rate)) return;
            Setting.EventType = rate == -1 ? MetricsEventType.None : MetricsEventType.Event;
            Setting.RefreshRate = rate;
            UpdateStatusForTrigger();
        }

        /// <summary>
        /// Lets the user pick the file. IsSelectingFile keeps the edit popup open while the modal
        /// dialog has focus, and finally resets it even if the dialog throws. A cancelled dialog
        /// changes nothing.
        /// </summary>
        private void SelectFileClicked(object sender, RoutedEventArgs e)
        {
            var picker = new WinForms.OpenFileDialog
            {
                Filter = "Import files|*.csv;*.tsv;*.json;*.sql;*.txt;*.*|All files|*.*",
                CheckFileExists = true
            };
            // The dialog starts at the current file when that file still exists.
            if (!string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath)) picker.FileName = FilePath;
            try
            {
                IsSelectingFile = true;
                WinForms.DialogResult result = FileDialogOwner() is { } owner ? picker.ShowDialog(owner) : picker.ShowDialog();
                if (result != WinForms.DialogResult.OK) return;
            }
            catch (Exception exception)
            {
                Alert.ShowInMain(exception.Message, "Error");
                return;
            }
            finally
            {
                IsSelectingFile = false;
            }
            FilePath = picker.FileName;
            // All three keys are cleared, so every format reloads on its next preview, even when
            // the same path is picked again after the file changed on disk.
            CsvPreviewKey = JsonPreviewKey = SqlPreviewKey = "";
            UpdateFilePreview();
            EnsurePreviewForCurrentFormat();
        }

        /// <summary>
        /// Finds a window handle to own the file dialog. The popup has its own window handle, so it
        /// is tried first to keep the dialog in front of the popup. The hosting window is the
        /// fallback, and null lets the dialog choose its own owner.
        /// </summary>
        private WinForms.IWin32Window FileDialogOwner()
        {
            if (PresentationSource.FromVisual(PopupContainer) is HwndSource hwndSource && hwndSource.Handle != IntPtr.Zero)
            {
                return new DialogOwner(hwndSource.Handle);
            }
            Window owner = Window.GetWindow(this);
            if (owner == null) return null;
            IntPtr handle = new WindowInteropHelper(owner).Handle;
            return handle == IntPtr.Zero ? null : new DialogOwner(handle);
        }

        /// <summary>
        /// A new CSV schema is copied to the JSON picker through UpdateTargetSchemaFrom. The CSV
        /// table list is then refilled with its first table selected, and the header is cleared
        /// until that table's columns load.
        /// </summary>
        private void CsvSchemaChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            UpdateTargetSchemaFrom(CsvSchemaCbb, JsonSchemaCbb);
            CsvItem = null;
            LoadTables(CsvTableCbb, SelectedSchema(CsvSchemaCbb), null);
            // LoadTables has already started a column load for the new first table; emptying the
            // list here only clears the header until that load returns.
            CsvTableColumns = new List<ColumnInterface>();
            RenderCsvHeader();
        }

        private void JsonSchemaChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            UpdateTargetSchemaFrom(JsonSchemaCbb, CsvSchemaCbb);
            JsonItem = null;
            LoadTables(JsonTableCbb, SelectedSchema(JsonSchemaCbb), null);
            JsonTableColumns = new List<ColumnInterface>();
            RenderJsonHeader();
        }

        /// <summary>
        /// The handler is detached during LoadTables, so this runs only for other selections, such
        /// as the user's or a restore. It starts a new column load, whose newer version supersedes
        /// any earlier one.
        /// </summary>
        private void CsvTableChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            CsvItem = (CsvTableCbb.SelectedItem as ComboBoxSQLItem)?.Item;
            LoadTableColumnsAsync(CsvItem, true);
        }

        private void JsonTableChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            JsonItem = (JsonTableCbb.SelectedItem as ComboBoxSQLItem)?.Item;
            LoadTableColumnsAsync(JsonItem, false);
        }

        /// <summary>
        /// Turning create table on or off switches the matching combo box between match modes and
        /// map types, and switches the header between data types and table columns.
        /// </summary>
        private void CsvCreateTableChanged(object sender, RoutedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            CsvTableCbb.IsEnabled = !(CsvCreateTableCb.IsChecked ?? false);
            LoadMatchingSources();
            RenderCsvHeader();
        }

        private void JsonCreateTableChanged(object sender, RoutedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            JsonTableCbb.IsEnabled = !(JsonCreateTableCb.IsChecked ?? false);
            LoadMatchingSources();
            RenderJsonHeader();
        }

        /// <summary>
        /// Picking a custom entry opens its dialog instead of reloading the preview. Any other
        /// change forces a new CSV preview with the chosen settings.
        /// </summary>
        private void CsvPreviewSettingChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            if (ReferenceEquals(sender, CsvDelimiterCbb) && SelectedCsvOptionValue(CsvDelimiterCbb, ",") == CustomDelimiterValue)
            {
                ShowCustomDelimiterDialog(e);
                return;
            }
            if (ReferenceEquals(sender, CsvQuoteCbb) && SelectedCsvOptionValue(CsvQuoteCbb, "\"") == CustomQuoteValue)
            {
                ShowCustomQuoteDialog(e);
                return;
            }
            EnsureCsvPreview(true);
        }

        /// <summary>
        /// An overload for controls that raise a plain routed event instead of a selection change;
        /// it also forces a new CSV preview.
        /// </summary>
        private void CsvPreviewSettingChanged(object sender, RoutedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            EnsureCsvPreview(true);
        }

        private void JsonPreviewSettingChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            EnsureJsonPreview(true);
        }

        private void SqlPreviewSettingChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            EnsureSqlPreview(true);
        }

        /// <summary>
        /// The selected tag updates either the map type (5 or 6) or the match mode (0 to 4), and
        /// then the header is redrawn. The other field keeps its last value.
        /// </summary>
        private void CsvMatchColumnsChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            if (CsvMatchColumnCbb.SelectedItem is ComboBoxItem selected)
            {
                if (selected.Tag is int mode)
                {
                    if (mode == AutoDetectColumnsDataType || mode == CreateTableWithAllTextColumns) CsvMapType = mode;
                    else CsvMatchMode = mode;
                }
            }
            RenderCsvHeader();
        }

        private void JsonMatchColumnsChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            if (JsonMatchColumnCbb.SelectedItem is ComboBoxItem selected)
            {
                if (selected.Tag is int mode)
                {
                    if (mode == AutoDetectColumnsDataType || mode == CreateTableWithAllTextColumns) JsonMapType = mode;
                    else JsonMatchMode = mode;
                }
            }
            RenderJsonHeader();
        }

        /// <summary>
        /// One handler serves the header combo boxes of both formats, so both summaries are
        /// recomputed.
        /// </summary>
        private void HeaderColumnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingData || !IsControlTreeReady()) return;
            UpdateMatchResult(CsvHeaderGrid, CsvPreview?.Columns.Count ?? 0, CsvTableColumns.Count, CsvCreateTableCb.IsChecked ?? false, CsvMatchResultTbl, "CSV");
            UpdateMatchResult(JsonHeaderGrid, JsonPreview?.Columns.Count ?? 0, JsonTableColumns.Count, JsonCreateTableCb.IsChecked ?? false, JsonMatchResultTbl, "JSON");
        }

        /// <summary>
        /// Only flips Setting.StopRefresh, which GetImporterData saves as pause_refresh.
        /// </summary>
        private void PauseBtnClicked(object sender, RoutedEventArgs e)
        {
            Setting.StopRefresh = !Setting.StopRefresh;
        }

        private void StopImportClicked(object sender, RoutedEventArgs e)
        {
            StopImportRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// OK forces the popup closed even while the pointer is over it, and returns the card to
        /// idle.
        /// </summary>
        private void OkClick(object sender, RoutedEventArgs e)
        {
            CloseEditing(true);
            ShowIdle();
        }

        /// <summary>
        /// Closes the popup first, then asks the enclosing FlowCanvas to remove the FlowCanvasItem
        /// that hosts this control. Nothing is removed when the control is not inside one.
        /// </summary>
        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            CloseEditing(true);
            var fcItem = this.VisualUpwardSearch<FlowCanvasItem>();
            if (fcItem == null) return;
            var fcv = this.VisualUpwardSearch<FlowCanvas>();
            fcv?.RemoveItem(fcItem);
        }

        /// <summary>
        /// Places the popup beside the control: to the right when there is room, otherwise to the
        /// left. The test adds the control's screen X, its width, the popup width and a margin of
        /// 10, and compares the sum with the working-area width. Offsets are divided by the screen
        /// scale, so with ActualWidth 200 and a scale of 1.5 the popup is offset by 140. Without a
        /// window, the offset is not scaled.
        /// </summary>
        public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                Rect workingArea = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                double scale = ScreenUtils.ScreenScaling().Item1;
                Point point = Container.PointToScreen(new Point());
                if (point.X + this.ActualWidth + EditPopup.Width + 10 > workingArea.Width)
                {
                    return new CustomPopupPlacement[] { new CustomPopupPlacement(new Point(-((EditPopup.Width + 10) / scale), 0), PopupPrimaryAxis.Horizontal) };
                }
                else
                {
                    return new CustomPopupPlacement[] { new CustomPopupPlacement(new Point((this.ActualWidth + 10) / scale, 0), PopupPrimaryAxis.Horizontal) };
                }
            }
            else
            {
                return new CustomPopupPlacement[] { new CustomPopupPlacement(new Point(this.ActualWidth + 10, 0), PopupPrimaryAxis.Horizontal) };
            }
        }

        /// <summary>
        /// Marks scroll events as handled so they stop bubbling to outer scroll viewers.
        /// </summary>
        private void DataScrollChanged(object sender, ScrollChangedEventArgs e) => e.Handled = true;

        /// <summary>
        /// XAML-named fields are null until InitializeComponent has connected them, so handlers
        /// raised during loading return early until all of these exist.
        /// </summary>
        private bool IsControlTreeReady()
        {
            return FormatTabs != null && TriggerCbb != null && FilePathTb != null && FilePathTbl != null && CsvTableContainer != null && JsonTableContainer != null && CsvEncodingCbb != null && CsvDelimiterCbb != null && CsvQuoteCbb != null && CsvFirstLineHeaderCb != null && CsvSchemaCbb != null && CsvTableCbb != null && CsvMatchColumnCbb != null && JsonEncodingCbb != null && JsonSchemaCbb != null && JsonTableCbb != null && JsonMatchColumnCbb != null && JsonOverlay != null && JsonOverlayProgressBar != null && JsonOverlayMessageTbl != null && SqlEncodingCbb != null && SqlEditorController != null;
        }

        /// <summary>
        /// Sorting, resizing and reordering are off, so the table's column order and widths stay
        /// fixed and the header combo boxes stay aligned above them.
        /// </summary>
        private static TableContentV4 BuildPreviewTable(DatabaseService databaseSv)
        {
            return new TableContentV4(databaseSv)
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Type = RowType.Data,
                IsReadOnly = true,
                CanUserSortColumns = false,
                CanUserResizeColumns = false,
                CanUserReorderColumns = false
            };
        }

        /// <summary>
        /// The table is inserted at index 0, so any other children of the container are drawn above
        /// it.
        /// </summary>
        private static void AddPreviewTable(Grid container, TableContentV4 table)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 1),
                Child = table
            };
            border.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
            container.Children.Insert(0, border);
        }

        /// <summary>
        /// The tab index is cast straight to the format enum; no selection falls back to CSV.
        /// </summary>
        private MetricsImporterFormat CurrentFormat()
        {
            if (FormatTabs == null || FormatTabs.SelectedIndex < 0) return MetricsImporterFormat.CSV;
            return (MetricsImporterFormat)FormatTabs.SelectedIndex;
        }

        private void UpdateFormatPreview()
        {
            if (FormatTbl == null) return;
            FormatTbl.Text = MetricsImporterService.FormatName(CurrentFormat());
        }

        /// <summary>
        /// Updates every path and summary text for all three formats at once, using localized
        /// prompts when no file is chosen.
        /// </summary>
        private void UpdateFilePreview()
        {
            if (!IsControlTreeReady()) return;
            string displayPath = string.IsNullOrWhiteSpace(FilePath) ? Localizer.Localized("File_to_import") : FilePath;
            FilePathTb.Text = displayPath;
            FilePathTb.ToolTip = displayPath;
            FilePathTbl.Text = TrimPath(FilePath);
            FilePathTbl.ToolTip = FilePath;
            CsvFileSummaryTbl.Text = string.IsNullOrWhiteSpace(FilePath) ? Localizer.Localized("Select_CSV_file") : MetricsImporterService.FileSummary(FilePath);
            JsonFileSummaryTbl.Text = string.IsNullOrWhiteSpace(FilePath) ? Localizer.Localized("Select_JSON_file") : MetricsImporterService.FileSummary(FilePath);
            SqlFileSummaryTbl.Text = MetricsImporterService.FileSummary(FilePath);
        }

        private void UpdateStatusForTrigger()
        {
            if (StatusTbl == null) return;
            StatusTbl.Text = Setting.EventType == MetricsEventType.Event ? Localizer.Localized("Waiting_for_events_dots") : Localizer.Localized("Manual_import");
        }

        private void ShowNormal()
        {
            Container.Visibility = Visibility.Visible;
            ImportingContainer.Visibility = Visibility.Hidden;
            ImportProgressBar.IsIndeterminate = false;
        }

        /// <summary>
        /// Joining the settings gives a key such as a.csv|utf8|,|"|True. Any change in path,
        /// encoding, delimiter, quote or header flag changes the key.
        /// </summary>
        private string CsvKey()
        {
            return string.Join("|", FilePath, SelectedEncodingName(CsvEncodingCbb), SelectedDelimiter(), SelectedQuote(), CsvFirstLineHeaderCb.IsChecked ?? false);
        }

        /// <summary>
        /// JSON and SQL previews depend only on the path and encoding.
        /// </summary>
        private string JsonKey()
        {
            return string.Join("|", FilePath, SelectedEncodingName(JsonEncodingCbb));
        }

        private string SqlKey()
        {
            return string.Join("|", FilePath, SelectedEncodingName(SqlEncodingCbb));
        }

        /// <summary>
        /// Turns the stored option value into the real delimiter, e.g. "Tab" becomes a tab
        /// character.
        /// </summary>
        private string SelectedDelimiter()
        {
            return GetDelimiter(SelectedCsvOptionValue(CsvDelimiterCbb, ","));
        }

        private char SelectedQuote()
        {
            return GetQuote(SelectedCsvOptionValue(CsvQuoteCbb, "\""));
        }

        /// <summary>
        /// Tries the bound value, then a CsvImportOption, then a ComboBoxItem tag, and finally
        /// returns the fallback when nothing usable is selected.
        /// </summary>
        private static string SelectedCsvOptionValue(ComboBox comboBox, string fallback)
        {
            if (comboBox == null) return fallback;
            if (comboBox.SelectedValue is string selectedString) return selectedString;
            if (comboBox.SelectedItem is CsvImportOption option) return option.Value;
            if (comboBox.SelectedItem is ComboBoxItem item) return item.Tag?.ToString() ?? fallback;
            return fallback;
        }

        /// <summary>
        /// Selects a saved delimiter or quote, first turning a raw tab or space into its word. A
        /// value missing from the list but made of one character, such as a saved "|" delimiter, is
        /// appended as a custom entry on a copy of the list. Anything else, such as "ab", falls
        /// back to a comma or a double quote.
        /// </summary>
        private void SelectCsvOption(ComboBox comboBox, string value, bool isDelimiter)
        {
            if (comboBox == null) return;
            string normalizedValue = NormalizeCsvOptionValue(value, isDelimiter);
            comboBox.SelectedValue = normalizedValue;
            if (comboBox.SelectedIndex >= 0) return;
            if (comboBox.ItemsSource is List<object> source && IsValidCustomCsvOption(normalizedValue, isDelimiter))
            {
                List<object> items = new List<object>(source) { new CsvImportOption(DisplayCsvOptionValue(normalizedValue, isDelimiter), normalizedValue) };
                comboBox.ItemsSource = items;
                comboBox.SelectedValue = normalizedValue;
            }
            if (comboBox.SelectedIndex < 0) comboBox.SelectedValue = isDelimiter ? "," : "\"";
        }

        private static string NormalizeCsvOptionValue(string value, bool isDelimiter)
        {
            if (isDelimiter && value == "\t") return "Tab";
            if (!isDelimiter && value == " ") return "Space";
            return value;
        }

        private static string DisplayCsvOptionValue(string value, bool isDelimiter)
        {
            if (isDelimiter && value == "\t") return "Tab";
            if (!isDelimiter && value == " ") return "Space";
            return value;
        }

        /// <summary>
        /// Accepts one character, or the word for tab or space.
        /// </summary>
        private static bool IsValidCustomCsvOption(string value, bool isDelimiter)
        {
            if (isDelimiter) return !String.IsNullOrEmpty(value) && (value.Length == 1 || value == "Tab");
            return !String.IsNullOrEmpty(value) && (value.Length == 1 || value == "Space");
        }

        /// <summary>
        /// A single character is used as is, and "Tab" means a tab. Anything else shows an error
        /// alert and falls back to a comma. This method also runs when building preview keys and
        /// configs, so an invalid value can raise the alert there too.
        /// </summary>
        private string GetDelimiter(string value)
        {
            string normalized = value ?? "";
            if (!String.IsNullOrEmpty(normalized))
            {
                if (normalized.Length == 1) return normalized;
                if (normalized == "Tab") return "\t";
            }
            Alert.ShowInMain(string.Format(Localizer.Localized("Invalid_delimiter"), value), Localizer.Localized("Error"));
            return ",";
        }

        /// <summary>
        /// Follows the same rules for the quote, with "Space" meaning a space and a double quote as
        /// the fallback.
        /// </summary>
        private char GetQuote(string value)
        {
            string normalized = value ?? "";
            if (!String.IsNullOrEmpty(normalized))
            {
                if (normalized.Length == 1) return normalized[0];
                if (normalized == "Space") return ' ';
            }
            Alert.ShowInMain(string.Format(Localizer.Localized("Invalid_quote"), value), Localizer.Localized("Error"));
            return '"';
        }

        /// <summary>
        /// Asks for a custom delimiter after the custom entry was picked. The previous value comes
        /// from RemovedItems, the item deselected when the custom entry was chosen, so cancelling
        /// or entering an invalid value reselects it. A value is accepted only if it is one
        /// character, differs from the previous delimiter, and is not the quote character; for
        /// example, with a double quote as the quote, entering a double quote is rejected.
        /// </summary>
        private void ShowCustomDelimiterDialog(SelectionChangedEventArgs e)
        {
            string selectedDelimiterValue = SelectedCsvValueFromItem(e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null) ?? ",";
            string selectedDelimiter = GetDelimiter(selectedDelimiterValue);
            char selectedQuote = SelectedQuote();
            ConfirmationWindow window = new ConfirmationWindow(Localizer.Localized("Custom_delimiter_dots"), (isCancel, delimiter) =>
            {
                if (!isCancel && !String.IsNullOrEmpty(delimiter) && delimiter.Length == 1 && delimiter != selectedDelimiter && delimiter[0] != selectedQuote)
                {
                    AddAndSelectCsvOption(CsvDelimiterCbb, delimiter, delimiter);
                }
                else
                {
                    CsvDelimiterCbb.SelectedValue = selectedDelimiterValue;
                }
            });
            window.Owner = Window.GetWindow(this);
            window.SetupConfirmationData(Localizer.Localized("Custom_delimiter"), Localizer.Localized("Please_enter_custom_delimiter"), Localizer.Localized("Cancel"), Localizer.Localized("Ok"));
            window.ShowDialog();
        }

        /// <summary>
        /// Follows the same flow for the quote, but only the first character of the input is used,
        /// so "ab" is accepted as a. The quote must differ from the previous quote and from the
        /// current delimiter.
        /// </summary>
        private void ShowCustomQuoteDialog(SelectionChangedEventArgs e)
        {
            string selectedQuoteValue = SelectedCsvValueFromItem(e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null) ?? "\"";
            char selectedQuote = GetQuote(selectedQuoteValue);
            string selectedDelimiter = SelectedDelimiter();
            ConfirmationWindow window = new ConfirmationWindow(Localizer.Localized("Custom_quote_dots"), (isCancel, result) =>
            {
                char quote = String.IsNullOrEmpty(result) ? '\0' : result[0];
                if (!isCancel && !String.IsNullOrEmpty(result) && quote != selectedQuote && quote.ToString() != selectedDelimiter)
                {
                    string value = quote.ToString();
                    AddAndSelectCsvOption(CsvQuoteCbb, value, value);
                }
                else
                {
                    CsvQuoteCbb.SelectedValue = selectedQuoteValue;
                }
            });
            window.Owner = Window.GetWindow(this);
            window.SetupConfirmationData(Localizer.Localized("Custom_quote"), Localizer.Localized("Please_enter_custom_quote"), Localizer.Localized("Cancel"), Localizer.Localized("Ok"));
            window.ShowDialog();
        }

        /// <summary>
        /// Reads the stored value from whichever kind of item was deselected. Unknown items give
        /// null, and callers then use the default.
        /// </summary>
        private static string SelectedCsvValueFromItem(object item)
        {
            if (item is CsvImportOption option) return option.Value;
            if (item is ComboBoxItem comboItem) return comboItem.Tag?.ToString();
            return item as string;
        }

        /// <summary>
        /// A new list is assigned instead of adding to the bound one, so the combo box sees the
        /// change. An option with the same value is not added twice.
        /// </summary>
        private static void AddAndSelectCsvOption(ComboBox comboBox, string displayName, string value)
        {
            if (comboBox.ItemsSource is List<object> source)
            {
                List<object> items = new List<object>(source);
                if (!items.OfType<CsvImportOption>().Any(option => option.Value == value)) items.Add(new CsvImportOption(displayName, value));
                comboBox.ItemsSource = items;
            }
            comboBox.SelectedValue = value;
        }

        /// <summary>
        /// Returns the selected ComboBoxItem's tag as text, or the fallback.
        /// </summary>
        private static string SelectedComboTag(ComboBox comboBox, string fallback)
        {
            if (comboBox == null) return fallback;
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() ?? fallback;
        }

        /// <summary>
        /// Falls back to the first item when no tag matches.
        /// </summary>
        private static void SelectComboByTag(ComboBox comboBox, string tag)
        {
            if (comboBox == null) return;
            foreach (object item in comboBox.Items)
            {
                if (item is ComboBoxItem comboItem && (comboItem.Tag?.ToString() ?? "") == tag)
                {
                    comboBox.SelectedItem = comboItem;
                    return;
                }
            }
            if (comboBox.Items.Count > 0) comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Falls back to UTF-8 when nothing is selected. SelectedEncodingName uses "utf8" in the
        /// same case, which is the name SelectEncoding looks for.
        /// </summary>
        private static Encoding SelectedEncoding(ComboBox comboBox)
        {
            if (comboBox == null) return Encoding.UTF8;
            TextEncoding encoding = comboBox.SelectedItem as TextEncoding;
            return encoding == null ? Encoding.UTF8 : encoding.Encoding;
        }

        private static string SelectedEncodingName(ComboBox comboBox)
        {
            if (comboBox == null) return "utf8";
            TextEncoding encoding = comboBox.SelectedItem as TextEncoding;
            return encoding == null ? "utf8" : encoding.DisplayName;
        }

        /// <summary>
        /// Unknown names select the "utf8" entry instead.
        /// </summary>
        private void SelectEncoding(ComboBox comboBox, string name)
        {
            if (comboBox == null) return;
            comboBox.SelectedItem = Encodings.FirstOrDefault(e => e.DisplayName == name) ?? Encodings.FirstOrDefault(e => e.DisplayName == "utf8");
        }

        private static string SelectedSchema(ComboBox comboBox)
        {
            return comboBox?.SelectedItem?.ToString() ?? "";
        }

        /// <summary>
        /// Restores one format's schema and table. TargetSchema, already set by LoadObjectData,
        /// wins over this format's saved schema keys. The table list is refilled for the selected
        /// schema, and the saved table is looked up by name only; if none matches, the first table
        /// chosen by LoadTables stays. A match is written back through the ref parameter and gets
        /// its own column load, whose newer version replaces the one LoadTables started.
        /// </summary>
        private void RestoreSchemaAndTable(Dictionary<string, object> data, string[] schemaKeys, string[] tableKeys, ComboBox schemaCombo, ComboBox tableCombo, ref SQLItem selectedItem)
        {
            string schema = FirstNonEmpty(TargetSchema, ReadString(data, "", schemaKeys));
            if (!string.IsNullOrWhiteSpace(schema)) TargetSchema = schema;
            string tableName = ReadString(data, "", tableKeys);
            if (!string.IsNullOrWhiteSpace(schema) && schemaCombo.Items.Contains(schema)) schemaCombo.SelectedItem = schema;
            LoadTables(tableCombo, SelectedSchema(schemaCombo), null);
            foreach (ComboBoxSQLItem item in tableCombo.Items.OfType<ComboBoxSQLItem>())
            {
                if (item.Item != null && item.Item.Name == tableName)
                {
                    tableCombo.SelectedItem = item;
                    selectedItem = item.Item;
                    LoadTableColumnsAsync(selectedItem, tableCombo == CsvTableCbb);
                    return;
                }
            }
        }

        /// <summary>
        /// Any selection without an SQLOnDuplicate DataContext, or no selection at all, means
        /// SQLOnDuplicate.ERROR.
        /// </summary>
        private static SQLOnDuplicate SelectedOnDuplicate(ComboBox comboBox)
        {
            if (comboBox == null) return SQLOnDuplicate.ERROR;
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            if (item?.DataContext is SQLOnDuplicate onDuplicate) return onDuplicate;
            return SQLOnDuplicate.ERROR;
        }

        /// <summary>
        /// Returns the enum name, or "" when nothing usable is selected. BuildInsertOptionSource
        /// uses it to keep the choice across rebuilds.
        /// </summary>
        private static string SelectedInsertOption(ComboBox comboBox)
        {
            if (comboBox == null) return "";
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            if (item?.DataContext is SQLOnDuplicate onDuplicate) return onDuplicate.ToString();
            return "";
        }

        /// <summary>
        /// Selects by enum name, otherwise the first item.
        /// </summary>
        private static void SelectInsertOption(ComboBox comboBox, string value)
        {
            if (comboBox == null) return;
            foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (item.DataContext is SQLOnDuplicate onDuplicate && onDuplicate.ToString() == value)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            if (comboBox.Items.Count > 0) comboBox.SelectedIndex = 0;
        }

        private static string SelectedMatching(ComboBox comboBox)
        {
            if (comboBox == null) return "";
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            if (item == null) return "";
            return item.Tag?.ToString() ?? "";
        }

        /// <summary>
        /// A missing or non-numeric tag counts as 0.
        /// </summary>
        private static int SelectedMatchingInt(ComboBox comboBox)
        {
            return int.TryParse(SelectedMatching(comboBox), out int value) ? value : 0;
        }

        /// <summary>
        /// Create-table mode is on if any of three conditions holds: the checkbox is checked, the
        /// table picker is disabled, or the matching combo box shows a map-type tag, which it does
        /// only when built for create table.
        /// </summary>
        private static bool IsCreateTableMode(CheckBox checkBox, ComboBox tableComboBox, ComboBox matchComboBox)
        {
            if (checkBox != null && (checkBox.IsChecked ?? false)) return true;
            if (tableComboBox != null && !tableComboBox.IsEnabled) return true;
            ComboBoxItem item = matchComboBox?.SelectedItem as ComboBoxItem;
            return item?.Tag is int mode && (mode == AutoDetectColumnsDataType || mode == CreateTableWithAllTextColumns);
        }

        /// <summary>
        /// Leaves the selection unchanged when the value is empty or not found.
        /// </summary>
        private static void SelectMatching(ComboBox comboBox, string value)
        {
            if (comboBox == null || string.IsNullOrWhiteSpace(value)) return;
            foreach (object item in comboBox.Items)
            {
                if (item is ComboBoxItem comboItem && (comboItem.Tag?.ToString() ?? "") == value)
                {
                    comboBox.SelectedItem = comboItem;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns one entry per header combo box in child order, which is the preview column order
        /// in which RenderHeader adds them.
        /// </summary>
        private static List<int> ReadHeaderIndices(Grid headerGrid, bool createTable)
        {
            if (headerGrid == null) return new List<int>();
            return headerGrid.Children.OfType<ComboBox>().Select(cb => ReadHeaderIndex(cb, createTable)).ToList();
        }

        private static List<string> ReadHeaderValues(Grid headerGrid)
        {
            if (headerGrid == null) return new List<string>();
            return headerGrid.Children.OfType<ComboBox>().Select(SelectedHeaderValue).ToList();
        }

        /// <summary>
        /// Counts the combo boxes mapped to something other than "Do not import".
        /// </summary>
        private static int CountImportColumns(Grid headerGrid, bool createTable)
        {
            if (headerGrid == null) return 0;
            return headerGrid.Children.OfType<ComboBox>().Count(cb => ReadHeaderIndex(cb, createTable) > 1);
        }

        /// <summary>
        /// In create-table mode the result is only 0 (skip) or 2 (import with the chosen type); a
        /// typed value with no matching item also gives 2. Otherwise the result is the item index:
        /// 0 and 1 mean skip, and 2 or more points at the target table column two places earlier.
        /// For table columns id and name, choosing name gives 3.
        /// </summary>
        private static int ReadHeaderIndex(ComboBox comboBox, bool createTable)
        {
            int selectedIndex = SelectedHeaderIndex(comboBox);
            if (createTable)
            {
                if (selectedIndex == 0 || selectedIndex == 1) return 0;
                if (selectedIndex > 1 || !String.IsNullOrWhiteSpace(SelectedHeaderValue(comboBox))) return 2;
                return 0;
            }
            return selectedIndex <= 1 ? 0 : selectedIndex;
        }

        /// <summary>
        /// When no item is selected, the shown text is matched against the string items ignoring
        /// case, so "int" finds "INT". With no match the result is -1.
        /// </summary>
        private static int SelectedHeaderIndex(ComboBox comboBox)
        {
            if (comboBox.SelectedIndex >= 0) return comboBox.SelectedIndex;
            string selected = SelectedHeaderValue(comboBox);
            if (String.IsNullOrWhiteSpace(selected)) return -1;
            for (int i = 0; i < comboBox.Items.Count; i++)
                if (comboBox.Items[i] is string label && label.Equals(selected, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// Strings and ComboBoxItem content give their text, a Separator gives "", and anything
        /// else falls back to the combo box text.
        /// </summary>
        private static string SelectedHeaderValue(ComboBox comboBox)
        {
            switch (comboBox.SelectedItem)
            {
                case string value: return value;
                case ComboBoxItem item: return item.Content?.ToString() ?? "";
                case Separator separator: return "";
                default: return comboBox.Text ?? "";
            }
        }

        /// <summary>
        /// Reuses an entry that matches ignoring case, so a guessed "int" selects an existing
        /// "INT". Otherwise the value is appended to the shared list and selected.
        /// </summary>
        private static object EnsureHeaderSourceValue(List<object> headerSource, string value)
        {
            object existing = headerSource.OfType<string>().FirstOrDefault(item => item.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            headerSource.Add(value);
            return value;
        }

        /// <summary>
        /// Finds the table column name for preview column i under the match mode. Take source
        /// columns Id, Name and table columns id, name, age. Mode 0 compares by position with exact
        /// case, so column 0 gives "", while mode 1 gives "id". Modes 2 and 3 search all table
        /// columns by name, with and without case. Mode 4 takes the table column at the same
        /// position whatever its name. Position-based modes return "" past the end of the table
        /// columns.
        /// </summary>
        private string GetMatchedColumnNameAt(int i, List<ColumnInterface> sourceColumns, List<ColumnInterface> tableColumns, int matchMode)
        {
            if (i >= sourceColumns.Count || tableColumns.Count == 0) return "";
            if (matchMode == MatchColumnsByOrder)
            {
                if (i >= tableColumns.Count) return "";
                return tableColumns[i].Name;
            }
            if ((matchMode == MatchColumnsByNameAndOrder || matchMode == MatchColumnsByNameAndOrderCaseInsensitive) && i >= tableColumns.Count) return "";
            string sourceName = sourceColumns[i].Name;
            StringComparison comparison = matchMode == MatchColumnsByNameAndOrderCaseInsensitive || matchMode == MatchColumnsByNameCaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (matchMode == MatchColumnsByNameAndOrder || matchMode == MatchColumnsByNameAndOrderCaseInsensitive)
                return tableColumns[i].Name.Equals(sourceName, comparison) ? tableColumns[i].Name : "";
            return tableColumns.FirstOrDefault(col => col.Name.Equals(sourceName, comparison))?.Name ?? "";
        }

        /// <summary>
        /// Guesses a column type from the first preview row only. The sample is tested as an
        /// integer before a decimal, so whole numbers are not typed as float, and then as a
        /// boolean; any other value becomes a text type spelled the way the driver expects. For
        /// example, an integer sample on SQLDriver.SQLite gives "integer", and a boolean on
        /// SQLDriver.MicrosoftSQLServer gives "BIT". With no rows, no database or a null cell, the
        /// driver's default type is used, or "TEXT" without a database.
        /// </summary>
        private string AutoMapType(ColumnInterface column, List<RowInterface> rows)
        {
            if (rows.Count == 0 || DatabaseSv.database == null) return DatabaseSv.database?.DefaultDataType() ?? "TEXT";
            RowInterface sample = rows[0];
            SQLDriver driver = DatabaseSv.database.Driver();
            string value = sample.Raw(column.Index);
            if (value != null)
            {
                if (StringUtils.IsInt(value)) return new List<SQLDriver> { SQLDriver.PostgreSQL, SQLDriver.Redshift, SQLDriver.Vertica }.Contains(driver) ? "int4" : (driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB || driver == SQLDriver.LibSQL || driver == SQLDriver.CloudflareD1 ? "integer" : "int");
                if (StringUtils.IsDouble(value)) return "float";
                if (StringUtils.IsBool(value)) return new List<SQLDriver> { SQLDriver.MariaDB, SQLDriver.MySQL }.Contains(driver) ? "BOOLEAN" : (driver == SQLDriver.MicrosoftSQLServer ? "BIT" : (driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB || driver == SQLDriver.LibSQL || driver == SQLDriver.CloudflareD1 ? "integer" : "bool"));
                return new List<SQLDriver> { SQLDriver.Cassandra, SQLDriver.MySQL, SQLDriver.MariaDB }.Contains(driver) ? "TEXT" : "text";
            }
            return DatabaseSv.database.DefaultDataType();
        }

        /// <summary>
        /// The first key present wins even if its value is null, which then yields the fallback;
        /// later keys are not tried.
        /// </summary>
        private static string ReadString(Dictionary<string, object> data, string fallback, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (data.TryGetValue(key, out object value)) return value?.ToString() ?? fallback;
            }
            return fallback;
        }

        /// <summary>
        /// Accepts a bool, or text that bool.TryParse understands such as "True" or "false". Other
        /// text, such as "yes", gives the fallback.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> data, bool fallback, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (data.TryGetValue(key, out object value))
                {
                    if (value is bool boolValue) return boolValue;
                    return bool.TryParse(value?.ToString() ?? "", out bool parsed) ? parsed : fallback;
                }
            }
            return fallback;
        }

        /// <summary>
        /// The per-format key holds an enum name and is returned as is. The shared duplicate_policy
        /// key holds the integer that GetImporterData writes, and it is turned back into a name
        /// only if the enum defines that value. Anything else gives "", and SelectInsertOption then
        /// picks the first item.
        /// </summary>
        private static string ReadInsertOption(Dictionary<string, object> data, string legacyKey, string policyKey)
        {
            if (data.TryGetValue(legacyKey, out object legacyValue)) return legacyValue?.ToString() ?? "";
            if (data.TryGetValue(policyKey, out object policyValue))
            {
                string policy = policyValue?.ToString() ?? "";
                if (int.TryParse(policy, out int policyRaw) && Enum.IsDefined(typeof(SQLOnDuplicate), policyRaw)) return ((SQLOnDuplicate)policyRaw).ToString();
            }
            return "";
        }

        /// <summary>
        /// Copies a schema chosen in one format to the other. The schema is stored in TargetSchema
        /// and MObject.Raw and selected in the other picker with its handler detached. That
        /// picker's tables are then reloaded directly, because its handler did not run. Blank
        /// schemas are ignored.
        /// </summary>
        private void UpdateTargetSchemaFrom(ComboBox source, ComboBox target)
        {
            string schema = SelectedSchema(source);
            if (string.IsNullOrWhiteSpace(schema)) return;
            TargetSchema = schema;
            MObject.Raw["target_table_schema"] = schema;
            SyncSchemaCombo(target, schema);
            ReloadTablesForSyncedSchema(target, schema);
        }

        /// <summary>
        /// Makes no change when the schema is already selected or the other picker does not list
        /// it.
        /// </summary>
        private void SyncSchemaCombo(ComboBox comboBox, string schema)
        {
            if (comboBox.SelectedItem?.ToString() == schema) return;
            if (!comboBox.Items.Contains(schema)) return;
            if (comboBox == CsvSchemaCbb) comboBox.SelectionChanged -= CsvSchemaChanged; else comboBox.SelectionChanged -= JsonSchemaChanged;
            comboBox.SelectedItem = schema;
            if (comboBox == CsvSchemaCbb) comboBox.SelectionChanged += CsvSchemaChanged; else comboBox.SelectionChanged += JsonSchemaChanged;
        }

        /// <summary>
        /// Receives the target schema combo box and resets that format's table, table list and
        /// header for the new schema.
        /// </summary>
        private void ReloadTablesForSyncedSchema(ComboBox comboBox, string schema)
        {
            if (comboBox == CsvSchemaCbb)
            {
                CsvItem = null;
                LoadTables(CsvTableCbb, schema, null);
                CsvTableColumns = new List<ColumnInterface>();
                RenderCsvHeader();
            }
            else
            {
                JsonItem = null;
                LoadTables(JsonTableCbb, schema, null);
                JsonTableColumns = new List<ColumnInterface>();
                RenderJsonHeader();
            }
        }

        /// <summary>
        /// Whitespace counts as empty; if no value is non-blank, the result is "".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values) if (!string.IsNullOrWhiteSpace(value)) return value;
            return "";
        }

        /// <summary>
        /// The column mapping is not edited here. It is passed through from MObject.Raw, or an
        /// empty dictionary when absent.
        /// </summary>
        private object ReadColumnMapping()
        {
            return MObject.Raw.TryGetValue("column_mapping", out object value) ? value : new Dictionary<string, object>();
        }

        /// <summary>
        /// Paths over 56 characters keep their last 53 characters after a leading "...", so the
        /// result is always 56 characters; a 100-character path keeps characters 47 to 99.
        /// </summary>
        private static string TrimPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            return path.Length <= 56 ? path : "..." + path.Substring(path.Length - 53);
        }

        /// <summary>
        /// A blank unit means "rows", and a count of exactly 1 trims trailing s characters. So 1
        /// with "statements" gives "1 statement", and 1234 with "rows" gives "1,234 rows".
        /// </summary>
        private static string FormatCount(long count, string unit)
        {
            string label = string.IsNullOrWhiteSpace(unit) ? "rows" : unit;
            if (count == 1) label = label.TrimEnd('s');
            return count.ToString("N0", CultureInfo.InvariantCulture) + " " + label;
        }

        /// <summary>
        /// Wraps a raw window handle in the IWin32Window interface that WinForms dialogs accept as
        /// an owner.
        /// </summary>
        private sealed class DialogOwner : WinForms.IWin32Window
        {
            public DialogOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
