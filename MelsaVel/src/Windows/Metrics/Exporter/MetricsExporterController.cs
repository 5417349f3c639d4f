/*
 * A WPF user control for one exporter node on a flow canvas. It holds the export settings (query,
 * format, CSV and SQL options, duplicate handling, target folder, file-name patterns) in popup
 * controls and a few fields. LoadObjectData and GetExporterData move those settings to and from a
 * string-keyed dictionary, and BuildExportConfig packs them into a MetricsExporterConfig for the
 * export run. The host shows progress by calling PrepareForExport, then ShowExporting and
 * UpdateExportProgress, then a result method such as ShowExported, ShowIncomplete, ShowCancelled
 * or ShowMessage. The save-path preview is rebuilt whenever the folder, the patterns, the format
 * or the database service changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalraRa;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Metrics.Exporter {
    public partial class MetricsExporterController: UserControl, IFlowCanvasContent {
        /// <summary>
        /// Not readonly because UpdateDatabaseService swaps it, and the file-name context used for
        /// the preview reads it.
        /// </summary>
        private DatabaseService DatabaseSv;
        private readonly MetricsObjectSetting Setting;
        private readonly MetricsObject MObject;
        /// <summary>
        /// Tokens passed to ExportFileNameService.Resolve. Loading and customizing put the defaults
        /// back whenever they produce an empty list.
        /// </summary>
        private List<string> FileNamePatterns = DefaultFileNamePatterns();
        /// <summary>
        /// Loaded values are taken as given, with no existence check. BuildPreviewPath falls back
        /// to the default folder only when this is blank.
        /// </summary>
        private string SaveFolder = DefaultDownloadsFolder();
        /// <summary>
        /// Set only while a modal dialog is open, so that CloseEditing leaves the popup open behind
        /// it.
        /// </summary>
        private bool IsSelectingSaveFolder;
        private bool IsCustomizingFileName;

        /// <summary>
        /// Raised by the stop button. The control stops nothing itself, so a subscriber must end
        /// the export.
        /// </summary>
        internal event EventHandler StopExportRequested;

        public MetricsExporterController(
            DatabaseService databaseSv, 
            MetricsObjectSetting setting, 
            MetricsObject mObject) {
            DatabaseSv = databaseSv;
            Setting = setting;
            MObject = mObject;

            // Must run before any use of the named XAML elements below.
            InitializeComponent();
            MetricsObjectView.AttachInspectableText(FilePathTbl);
            MetricsObjectView.AttachInspectableText(StatusTbl);
            MetricsObjectView.AttachCopyTextMenu(StatusTbl);
            MetricsObjectView.AttachInspectableText(RowsTbl);
            MetricsObjectView.AttachInspectableText(ExportingFileTbl);
            MetricsObjectView.AttachInspectableText(ExportingRowsTbl);
            SetupEditor();
            SetupData();
        }

        /// <summary>
        /// A null argument keeps the stored service, but the editor's completion service and query
        /// editor still receive the argument as given. The preview is refreshed because the
        /// file-name context is built from the service.
        /// </summary>
        internal void UpdateDatabaseService(DatabaseService databaseSv) {
            if (databaseSv != null) {
                DatabaseSv = databaseSv;
            }
            EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            EditorController.QueryEditor.DatabaseSv = databaseSv;
            UpdateSaveToPreview();
        }

        private void SetupEditor() {
            EditorController.AutoCompletionSv.DatabaseSv = DatabaseSv;
            EditorController.AutoCompletionSv.IsCompletionTopMost = true;
            EditorController.QueryEditor.DatabaseSv = DatabaseSv;
            // The app setting is phrased as a disable flag, so it is negated here.
            EditorController.QueryEditor.EnableHighlightCurrentQuery = !AppDelegate.AppSetting.DisableHighlightCurrentQuery;
        }

        /// <summary>
        /// The label handler is attached in code. The combo selections are reset before the
        /// previews are built from them.
        /// </summary>
        private void SetupData() {
            LabelTb.TextChanged += LabelChanged;
            TriggerCbb.SelectedIndex = 0;
            DuplicateCbb.SelectedIndex = 0;
            UpdateFormatPreview();
            UpdateStatusForTrigger();
            UpdateSaveToPreview();
        }

        /// <summary>
        /// Does nothing until the control is loaded. The placement callback is set before opening
        /// so the first layout uses it.
        /// </summary>
        public void ShowEditing() {
            if (!IsLoaded) return;
            EditPopup.CustomPopupPlacementCallback = PopupPlacement;
            EditPopup.IsOpen = true;
        }

        public void CloseEditing() {
            // Ignored while the folder or file-name dialog is open. CloseAllEditing closes the
            // popup unconditionally.
            if (IsSelectingSaveFolder || IsCustomizingFileName) return;
            CloseAllEditing();
        }

        private void CloseAllEditing() {
            EditPopup.IsOpen = false;
        }

        /// <summary>
        /// Missing or null values fall back to defaults. Several settings accept more than one key,
        /// and the first key present wins, e.g. the delimiter comes from "terminate", else
        /// "delimiter", else "csv_delimiter".
        /// </summary>
        public void LoadObjectData(Dictionary<string, object> data) {
            LabelTb.Text = data.ContainsKey("label") ? data["label"]?.ToString() ?? "Exporter" : "Exporter";
            EditorController.QueryEditor.Text = data.ContainsKey("query") ? data["query"]?.ToString() ?? "" : "";

            SaveFolder = ReadString(data, DefaultDownloadsFolder(), "folder_path", "save_folder");

            if (data.ContainsKey("file_name_patterns")) {
                FileNamePatterns = ParseStringList(data["file_name_patterns"]);
                if (FileNamePatterns.Count == 0) FileNamePatterns = DefaultFileNamePatterns();
            }

            // Enum.TryParse ignores case and also accepts the numeric text that GetExporterData
            // writes, e.g. "1".
            if (data.ContainsKey("format")
                && Enum.TryParse(data["format"]?.ToString() ?? "", true, out MetricsExporterFormat format)) {
                // Assumes tab order matches the enum order. CurrentFormat casts the index back the
                // same way.
                FormatTabs.SelectedIndex = (int)format;
            } else {
                FormatTabs.SelectedIndex = 0;
            }

            // The stored policy is inverted against the combo index: policy 0 selects index 1
            // (Replace) and any other number selects index 0. An unparsable policy falls through
            // to "duplicate_action", where 1 selects index 1. With neither key present, the
            // current selection is kept.
            if (TryReadInt(data, out var duplicatePolicy, "duplicate_policy")) {
                DuplicateCbb.SelectedIndex = duplicatePolicy == 0 ? 1 : 0;
            } else if (TryReadInt(data, out var duplicateAction, "duplicate_action")) {
                DuplicateCbb.SelectedIndex = duplicateAction == 1 ? 1 : 0;
            }

            // Only the exact text "none" selects manual mode. Any other value, or a missing key,
            // selects event mode. Setting is updated directly as well as the combo.
            if (data.ContainsKey("event_type") && data["event_type"]?.ToString() == "none") {
                TriggerCbb.SelectedIndex = 1;
                Setting.EventType = MetricsEventType.None;
            } else {
                TriggerCbb.SelectedIndex = 0;
                Setting.EventType = MetricsEventType.Event;
            }

            CsvNullToEmptyCb.IsChecked = ReadBool(data, true, "convert_null_to_empty", "csv_null_to_empty");
            CsvLineBreakToSpaceCb.IsChecked = ReadBool(data, false, "convert_line_break_to_space", "csv_line_break_to_space");
            CsvIncludeHeadersCb.IsChecked = ReadBool(data, true, "include_header", "csv_include_headers");
            SelectComboByTag(DelimiterCbb, ReadString(data, ",", "terminate", "delimiter", "csv_delimiter"));
            SelectComboByTag(QuoteCbb, ReadString(data, "", "swap", "csv_quote"));
            // The line break can come from an index or from an escaped tag; ReadLineBreakTag turns
            // both into a tag.
            SelectComboByTag(LineBreakCbb, ReadLineBreakTag(data));
            SelectComboByTag(DecimalCbb, ReadString(data, ".", "decimal", "csv_decimal"));

            SqlTableNameTb.Text = data.ContainsKey("sql_table_name") ? data["sql_table_name"]?.ToString() ?? "metrics_export" : "metrics_export";
            SqlGzipCb.IsChecked = ReadBool(data, false, "compress_sql", "sql_gzip");

            // Previews are rebuilt once all controls hold the loaded values.
            UpdateFormatPreview();
            UpdateStatusForTrigger();
            UpdateSaveToPreview();
        }

        /// <summary>
        /// Writes only the primary key names that LoadObjectData checks first. The pattern list is
        /// stored as List&lt;object&gt;, which is the shape ParseStringList reads back. A blank
        /// label is saved as "Exporter".
        /// </summary>
        public Dictionary<string, object> GetExporterData() {
            return new Dictionary<string, object> {
                ["type"] = "exporter",
                ["label"] = string.IsNullOrWhiteSpace(LabelTb.Text) ? "Exporter" : LabelTb.Text,
                ["query"] = EditorController.QueryEditor.Text,
                ["event_type"] = Setting.EventType.ToMetricsEventString(),
                ["refresh_rate"] = Setting.RefreshRate,
                ["format"] = (int)CurrentFormat(),
                ["duplicate_policy"] = DuplicateCbb.SelectedIndex == 1 ? 0 : 1,
                ["folder_path"] = SaveFolder,
                ["file_name_patterns"] = FileNamePatterns.Cast<object>().ToList(),
                ["convert_null_to_empty"] = CsvNullToEmptyCb.IsChecked == true,
                ["convert_line_break_to_space"] = CsvLineBreakToSpaceCb.IsChecked == true,
                ["include_header"] = CsvIncludeHeadersCb.IsChecked == true,
                ["terminate"] = SelectedComboTag(DelimiterCbb, ","),
                ["swap"] = SelectedComboTag(QuoteCbb, ""),
                ["line_break"] = SelectedLineBreakIndex(),
                ["decimal"] = SelectedComboTag(DecimalCbb, "."),
                ["sql_table_name"] = SqlTableNameTb.Text,
                ["compress_sql"] = SqlGzipCb.IsChecked == true
            };
        }

        /// <summary>
        /// Unlike the saved data, the line break here is converted from its escaped tag to the real
        /// characters. The patterns are copied, so later edits do not change a config already
        /// handed out.
        /// </summary>
        internal MetricsExporterConfig BuildExportConfig() {
            return new MetricsExporterConfig {
                Format = CurrentFormat(),
                DuplicateAction = DuplicateCbb.SelectedIndex == 1 ? MetricsExporterDuplicateAction.Replace : MetricsExporterDuplicateAction.AutoRename,
                FolderPath = SaveFolder,
                FileNamePatterns = FileNamePatterns.ToList(),
                CsvNullToEmpty = CsvNullToEmptyCb.IsChecked == true,
                CsvLineBreakToSpace = CsvLineBreakToSpaceCb.IsChecked == true,
                CsvIncludeHeaders = CsvIncludeHeadersCb.IsChecked == true,
                CsvDelimiter = SelectedComboTag(DelimiterCbb, ","),
                CsvQuote = SelectedComboTag(QuoteCbb, ""),
                CsvLineBreak = ParseLineBreak(SelectedComboTag(LineBreakCbb, "\\n")),
                CsvDecimal = SelectedComboTag(DecimalCbb, "."),
                SqlTableName = SqlTableNameTb.Text,
                SqlCompressGzip = SqlGzipCb.IsChecked == true
            };
        }

        public void PrepareForExport() {
            ShowNormal();
            StatusTbl.Text = Localizer.Localized("Loading_dots");
            RowsTbl.Text = "";
            // The warning accent is also used by ShowExported. Idle, incomplete and cancelled
            // states use other brushes.
            PauseBtn.Foreground = (Brush)ColorUtils.GetResource("LegacyWarningAccentBrush");
        }

        public void ShowIdle() {
            ShowNormal();
            // Event mode shows the success accent and manual mode the secondary text brush.
            PauseBtn.Foreground = (Brush)(Setting.EventType == MetricsEventType.Event
                ? ColorUtils.GetResource("LegacySuccessAccentBrush")
                : ColorUtils.GetResource("SecondaryTextBrush"));
            RowsTbl.Text = "";
            UpdateStatusForTrigger();
        }

        /// <summary>
        /// Swaps the normal panel for the progress panel, which ShowNormal swaps back. The row
        /// count starts at "0 rows" and the bar stays indeterminate.
        /// </summary>
        public void ShowExporting(string filePath) {
            Container.Visibility = Visibility.Hidden;
            ExportingContainer.Visibility = Visibility.Visible;
            ExportingFileTbl.Text = filePath;
            ExportingFileTbl.ToolTip = filePath;
            ExportingRowsTbl.Text = FormatRows(0);
            ExportProgressBar.IsIndeterminate = true;
        }

        /// <summary>
        /// Only the text changes, because the bar is indeterminate.
        /// </summary>
        public void UpdateExportProgress(long rowsCount) {
            ExportingRowsTbl.Text = FormatRows(rowsCount);
        }

        public void ShowExported(string filePath, long rowsCount) {
            ShowNormal();
            PauseBtn.Foreground = (Brush)ColorUtils.GetResource("LegacyWarningAccentBrush");
            FilePathTbl.Text = filePath;
            FilePathTbl.ToolTip = filePath;
            // The status shows just the file name, while FilePathTbl keeps the full path.
            StatusTbl.Text = "Exported " + Path.GetFileName(filePath);
            RowsTbl.Text = FormatRows(rowsCount);
        }

        public void ShowIncomplete(string filePath, long rowsCount) {
            ShowNormal();
            PauseBtn.Foreground = (Brush)ColorUtils.GetResource("LegacySuccessAccentBrush");
            FilePathTbl.Text = filePath;
            FilePathTbl.ToolTip = filePath;
            StatusTbl.Text = Localizer.Localized("Export_is_incomplete");
            RowsTbl.Text = FormatRows(rowsCount);
        }

        public void ShowCancelled() {
            ShowNormal();
            PauseBtn.Foreground = (Brush)ColorUtils.GetResource("LegacySuccessAccentBrush");
            StatusTbl.Text = "Export cancelled";
            RowsTbl.Text = "Cancelled";
        }

        /// <summary>
        /// A blank message becomes "Error", and the state text goes in the rows field.
        /// SetResourceReference keeps the brush tied to the resource, so it follows later resource
        /// changes.
        /// </summary>
        public void ShowMessage(string message, string state = "Error") {
            ShowNormal();
            PauseBtn.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MetricsDisableStatusColorBrush");
            StatusTbl.Text = string.IsNullOrWhiteSpace(message) ? "Error" : message;
            RowsTbl.Text = state;
        }

        /// <summary>
        /// Blank input is shown and stored on the metrics object as "Exporter", matching what
        /// GetExporterData saves.
        /// </summary>
        private void LabelChanged(object sender, TextChangedEventArgs e) {
            var label = string.IsNullOrWhiteSpace(LabelTb.Text) ? "Exporter" : LabelTb.Text;
            InputLabel.Text = label;
            MObject.Label = label;
        }

        /// <summary>
        /// SelectionChanged bubbles up from selectors nested inside the tabs, so only events raised
        /// by FormatTabs itself are handled.
        /// </summary>
        private void FormatSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (e.Source != FormatTabs) {
                return;
            }
            UpdateFormatPreview();
            UpdateSaveToPreview();
        }

        /// <summary>
        /// Each item's DataContext holds the refresh rate as text, and -1 means manual. E.g. "-1"
        /// gives None with RefreshRate -1, and "5" gives Event with RefreshRate 5. Items whose text
        /// does not parse are ignored.
        /// </summary>
        private void TriggerSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (TriggerCbb.SelectedItem is ComboBoxItem item
                && int.TryParse(item.DataContext?.ToString() ?? "", out var value)) {
                Setting.EventType = value == -1 ? MetricsEventType.None : MetricsEventType.Event;
                Setting.RefreshRate = value;
                UpdateStatusForTrigger();
            }
        }

        private void DuplicateSelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateSaveToPreview();
        }

        /// <summary>
        /// Opens a WinForms folder browser, starting in the current folder if it exists. The flag
        /// keeps the popup open while the dialog runs and is cleared in finally, even when showing
        /// the dialog throws.
        /// </summary>
        private void SaveToClicked(object sender, RoutedEventArgs e) {
            var openFileDlg = new System.Windows.Forms.FolderBrowserDialog { };
            if (Directory.Exists(SaveFolder)) {
                openFileDlg.SelectedPath = SaveFolder;
            }
            System.Windows.Forms.DialogResult results;
            try {
                IsSelectingSaveFolder = true;
                var owner = FolderDialogOwner();
                results = owner == null
                    ? openFileDlg.ShowDialog()
                    : openFileDlg.ShowDialog(owner);
            } catch (Exception ex) {
                Alert.ShowInMain(ex.Message, "Error");
                return;
            } finally {
                IsSelectingSaveFolder = false;
            }
            // OK and Yes are accepted; any other result leaves the folder unchanged.
            if (results is not (System.Windows.Forms.DialogResult.OK or System.Windows.Forms.DialogResult.Yes)) {
                return;
            }
            // The returned path is checked again, so a blank or missing folder never replaces the
            // current one.
            if (string.IsNullOrWhiteSpace(openFileDlg.SelectedPath) || !Directory.Exists(openFileDlg.SelectedPath)) {
                Alert.ShowInMain("Folder is invalid", "Error");
                return;
            }
            SaveFolder = openFileDlg.SelectedPath;
            UpdateSaveToPreview();
        }

        /// <summary>
        /// Returns null when no handle is found, in which case the dialog is shown unparented.
        /// </summary>
        private System.Windows.Forms.IWin32Window FolderDialogOwner() {
            var handle = DialogOwnerHandle();
            return handle == IntPtr.Zero ? null : new DialogOwner(handle);
        }

        /// <summary>
        /// Prefers the window that hosts PopupContainer, then the control's own Window, then zero
        /// when neither exists.
        /// </summary>
        private IntPtr DialogOwnerHandle() {
            var source = PresentationSource.FromVisual(PopupContainer) as System.Windows.Interop.HwndSource;
            if (source != null && source.Handle != IntPtr.Zero) {
                return source.Handle;
            }
            var window = Window.GetWindow(this);
            return window == null
                ? IntPtr.Zero
                : new System.Windows.Interop.WindowInteropHelper(window).Handle;
        }

        private void UpdateFormatPreview() {
            FormatTbl.Text = MetricsExporterService.FormatName(CurrentFormat());
        }

        private void UpdateStatusForTrigger() {
            StatusTbl.Text = Setting.EventType == MetricsEventType.Event
                ? "Waiting for events..."
                : "Manual export";
        }

        /// <summary>
        /// The same preview path goes to the Save To button and, by default, to the path line of
        /// the node.
        /// </summary>
        private void UpdateSaveToPreview(bool updateDisplayPath = true) {
            var preview = BuildPreviewPath();
            SaveToText.Text = preview;
            SaveToBtn.ToolTip = preview;
            if (updateDisplayPath) {
                FilePathTbl.Text = preview;
                FilePathTbl.ToolTip = preview;
            }
        }

        /// <summary>
        /// The file name is resolved from the patterns, sanitized, and joined to the extension of
        /// the current config, e.g. folder + name + ".csv" when the config yields "csv".
        /// </summary>
        private string BuildPreviewPath() {
            var folder = string.IsNullOrWhiteSpace(SaveFolder) ? DefaultDownloadsFolder() : SaveFolder;
            var fileName = ExportFileNameService.SanitizeFileName(ExportFileNameService.Resolve(FileNamePatterns, CreateFileNameContext()));
            var extension = MetricsExporterService.Extension(BuildExportConfig());
            return Path.Combine(folder, fileName + "." + extension);
        }

        private ExportFileNameContext CreateFileNameContext() {
            // The context comes from the current database service, with "metrics" set as its
            // default name.
            var context = ExportFileNameContext.ForResult(DatabaseSv, 1);
            context.DefaultName = "metrics";
            return context;
        }

        /// <summary>
        /// A negative index means nothing is selected and is treated as CSV.
        /// </summary>
        private MetricsExporterFormat CurrentFormat() {
            if (FormatTabs.SelectedIndex < 0) return MetricsExporterFormat.CSV;
            return (MetricsExporterFormat)FormatTabs.SelectedIndex;
        }

        /// <summary>
        /// The dialog gets the native owner handle when one exists, otherwise the WPF window.
        /// Cancel leaves the patterns unchanged, and an empty result restores the defaults.
        /// </summary>
        private void CustomizeFileNameClicked(object sender, RoutedEventArgs e) {
            var dialog = new ExportFileNameCustomizeWindow(CreateFileNameContext(), FileNamePatterns);
            var handle = DialogOwnerHandle();
            if (handle != IntPtr.Zero) {
                new System.Windows.Interop.WindowInteropHelper(dialog).Owner = handle;
            } else {
                var window = Window.GetWindow(this);
                if (window != null) dialog.Owner = window;
            }
            IsCustomizingFileName = true;
            try {
                if (dialog.ShowDialog() is not true) return;
                FileNamePatterns = dialog.SelectedPatterns.ToList();
                if (FileNamePatterns.Count == 0) FileNamePatterns = DefaultFileNamePatterns();
                UpdateSaveToPreview();
            } finally {
                IsCustomizingFileName = false;
            }
        }

        /// <summary>
        /// Only flips the flag on Setting. Whatever reads StopRefresh decides what pausing means.
        /// </summary>
        private void PauseBtnClicked(object sender, RoutedEventArgs e) {
            Setting.StopRefresh = !Setting.StopRefresh;
        }

        private void StopExportClicked(object sender, RoutedEventArgs e) {
            StopExportRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OkClick(object sender, RoutedEventArgs e) {
            CloseAllEditing();
        }

        /// <summary>
        /// Closes the popup first, then removes the enclosing canvas item from the enclosing
        /// canvas. Nothing happens if no item ancestor is found.
        /// </summary>
        private void DeleteClicked(object sender, RoutedEventArgs e) {
            CloseAllEditing();
            var item = this.VisualUpwardSearch<FlowCanvasItem>();
            if (item == null) return;
            var canvas = this.VisualUpwardSearch<FlowCanvas>();
            canvas?.RemoveItem(item);
        }

        /// <summary>
        /// Places the popup to the right of the node, or to the left if it would pass the right
        /// edge of the working area. E.g. with popup width 300 and scale 1.5, the left offset is
        /// -(310)/1.5 ≈ -206.7. Without a window the offset is not scaled.
        /// </summary>
        public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset) {
            var window = Window.GetWindow(this);
            if (window != null) {
                var workingAreaInfo = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                var (_, scale) = ScreenUtils.ScreenScaling();
                var location = Container.PointToScreen(new Point(0, 0));
                if (location.X + ActualWidth + EditPopup.Width + 10 > workingAreaInfo.Width) {
                    return [
                        new CustomPopupPlacement(new Point(-(EditPopup.Width + 10) / scale,0), PopupPrimaryAxis.Horizontal),
                    ];
                }
                return [
                    new CustomPopupPlacement(new Point((ActualWidth + 10) / scale, 0), PopupPrimaryAxis.Horizontal),
                ];
            }
            return [
                new CustomPopupPlacement(new Point(ActualWidth + 10,0), PopupPrimaryAxis.Horizontal),
            ];
        }

        /// <summary>
        /// Marks ScrollChanged as handled so it stops bubbling to ancestor controls.
        /// </summary>
        private void DataScrollChanged(object sender, ScrollChangedEventArgs e) {
            e.Handled = true;
        }

        /// <summary>
        /// A fresh list on each call, so that edits to one instance's patterns cannot affect
        /// another's.
        /// </summary>
        private static List<string> DefaultFileNamePatterns() {
            return ["metrics", "-", "year", "month", "day", "-", "hour", "minute", "second"];
        }

        /// <summary>
        /// Uses the Downloads folder under the user profile, or the Desktop when it does not exist.
        /// </summary>
        private static string DefaultDownloadsFolder() {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Directory.Exists(downloads) ? downloads : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// A List&lt;string&gt; is copied as-is, blanks kept. A List&lt;object&gt; is converted to
        /// text with blanks dropped. Any other type gives an empty list, which callers replace with
        /// the defaults.
        /// </summary>
        private static List<string> ParseStringList(object value) {
            if (value is List<string> strings) return strings.ToList();
            if (value is List<object> objects) return objects.Select(o => o?.ToString() ?? "").Where(o => !string.IsNullOrWhiteSpace(o)).ToList();
            return new List<string>();
        }

        /// <summary>
        /// The first key present decides, even when its value is null: a null then yields the
        /// fallback, and later keys are not checked.
        /// </summary>
        private static string ReadString(Dictionary<string, object> data, string fallback, params string[] keys) {
            foreach (var key in keys) {
                if (data.TryGetValue(key, out var value)) {
                    return value?.ToString() ?? fallback;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Accepts a real bool or text such as "True" or "false". Text that does not parse yields
        /// the fallback without trying later keys.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> data, bool fallback, params string[] keys) {
            foreach (var key in keys) {
                if (data.TryGetValue(key, out var value)) {
                    if (value is bool boolValue) return boolValue;
                    return !bool.TryParse(value?.ToString() ?? "", out var parsed) ? fallback : parsed;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Stops at the first key present and reports whether it parsed. On failure the result is
        /// 0, so callers can move on to an older key.
        /// </summary>
        private static bool TryReadInt(Dictionary<string, object> data, out int result, params string[] keys) {
            foreach (var key in keys) {
                if (data.TryGetValue(key, out var value)) {
                    return int.TryParse(value?.ToString() ?? "", out result);
                }
            }
            result = 0;
            return false;
        }

        /// <summary>
        /// Tags are compared as exact text. A missing tag or no match selects the first item
        /// instead of leaving the combo empty.
        /// </summary>
        private static void SelectComboByTag(ComboBox comboBox, string tag) {
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>()) {
                if ((item.Tag?.ToString() ?? "") == tag) {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// A missing selection or null tag gives the fallback.
        /// </summary>
        private static string SelectedComboTag(ComboBox comboBox, string fallback) {
            return comboBox.SelectedItem is ComboBoxItem item
                ? item.Tag?.ToString() ?? fallback
                : fallback;
        }

        /// <summary>
        /// Turns the two-character escaped tags into control characters. Anything else, "\\n"
        /// included, becomes "\n".
        /// </summary>
        private static string ParseLineBreak(string value) {
            return value switch {
                "\\r\\n" => "\r\n",
                "\\r" => "\r",
                _ => "\n"
            };
        }

        /// <summary>
        /// Index 1 maps to "\\r\\n", 2 to "\\r", and any other number to "\\n". A non-numeric
        /// "line_break" falls back to the "csv_line_break" tag.
        /// </summary>
        private static string ReadLineBreakTag(Dictionary<string, object> data) {
            if (TryReadInt(data, out var index, "line_break")) {
                return index switch {
                    1 => "\\r\\n",
                    2 => "\\r",
                    _ => "\\n"
                };
            }
            return ReadString(data, "\\n", "csv_line_break");
        }

        /// <summary>
        /// The inverse of ReadLineBreakTag, so saved indexes reload to the same tag.
        /// </summary>
        private int SelectedLineBreakIndex() {
            return SelectedComboTag(LineBreakCbb, "\\n") switch {
                "\\r\\n" => 1,
                "\\r" => 2,
                _ => 0
            };
        }

        /// <summary>
        /// Keeps at most 56 characters: a longer path becomes "..." plus its last 53 characters.
        /// </summary>
        private static string TrimPath(string path) {
            if (string.IsNullOrWhiteSpace(path)) return "";
            if (path.Length <= 56) return path;
            return "..." + path.Substring(path.Length - 53);
        }

        /// <summary>
        /// Every result view goes through this to bring back the normal panel and stop the
        /// indeterminate bar.
        /// </summary>
        private void ShowNormal() {
            Container.Visibility = Visibility.Visible;
            ExportingContainer.Visibility = Visibility.Hidden;
            ExportProgressBar.IsIndeterminate = false;
        }

        /// <summary>
        /// Only exactly 1 is singular. Other counts use invariant grouping, e.g. 12345 gives
        /// "12,345 rows" and 0 gives "0 rows".
        /// </summary>
        private static string FormatRows(long rowsCount) {
            return rowsCount == 1
                ? "1 row"
                : rowsCount.ToString("N0", CultureInfo.InvariantCulture) + " rows";
        }

        /// <summary>
        /// Wraps a native window handle so the WinForms dialog can take a WPF-hosted window as its
        /// owner.
        /// </summary>
        private sealed class DialogOwner : System.Windows.Forms.IWin32Window {
            public DialogOwner(IntPtr handle) {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
