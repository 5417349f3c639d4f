/*
 * Holds the application's stored preferences as public fields, each tagged by JsonPropertyName
 * with the JSON key it is written under, and grouped by window, editor, export, theme, tag and
 * server options. Change tracking compares JSON text. InitializeTracking, or a successful Save,
 * keeps the output of Clone as a snapshot. HasChanges serializes the object again with
 * SettingConstants.JsonOptions and compares the result with that snapshot, so Save writes only
 * when the text differs. The Get methods clamp raw values or fall back to defaults, so empty, zero
 * or out-of-range stored values still give callers usable fonts, sizes, timeouts and ports.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.SqlFormatting;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using WorkspaceWindow = MelsaVel.Source.Windows.Workspace.WorkspaceWindow;

namespace MelsaVel.Source.Models.Setting
{
    /// <summary>
    /// Callers change fields directly and then call Save, which persists only when the serialized
    /// form differs from the last snapshot. Nothing validates a field on assignment; the Get
    /// methods below apply the limits when the value is read.
    /// </summary>
    public class Setting
    {
        // welcome
        [JsonPropertyName("welcomeTop")]
        public double WelcomeTop;

        [JsonPropertyName("welcomeLeft")]
        public double WelcomeLeft;

        [JsonPropertyName("welcomeWidth")]
        public double WelcomeWidth;

        [JsonPropertyName("welcomeHeight")]
        public double WelcomeHeight;

        [JsonPropertyName("welcomeState")]
        public int WelcomeState;

        [JsonPropertyName("welcomeSidebarWidth")]
        public double WelcomeSidebarWidth;

        [JsonPropertyName("welcomeMode")]
        public int WelcomeMode;

        /// <summary>
        /// Defaults to "local", one of the five tag keys that Reset seeds, instead of staying null
        /// like an uninitialized string field.
        /// </summary>
        [JsonPropertyName("welcomeSourceID")]
        public string WelcomeSourceID = "local";

        [JsonPropertyName("syncWindowFromWidthShare")]
        public double SyncWindowFromWidthShare = -1;

        [JsonPropertyName("syncDumpOptionsAll")]
        public string SyncDumpOptionsAll = "";

        [JsonPropertyName("syncDumpOptions")]
        public Dictionary<string, string> SyncDumpOptions = new Dictionary<string, string>();

        [JsonPropertyName("welcomeSelectedBackupSchedule")]
        public string WelcomeSelectedBackupSchedule = "";

        [JsonPropertyName("backupSchedulesDidOfferTestRun")]
        public bool BackupSchedulesDidOfferTestRun;

        [JsonPropertyName("backupSchedulesMovedAside")]
        public List<string> BackupSchedulesMovedAside = new List<string>();

        [JsonPropertyName("backupSchedulesUnseenFailure")]
        public bool BackupSchedulesUnseenFailure;

        [JsonPropertyName("startMelsaVelForScheduledTasks")]
        public bool StartMelsaVelForScheduledTasks;

        // workspace
        [JsonPropertyName("workspaceTop")]
        public double WorkspaceTop;

        [JsonPropertyName("workspaceLeft")]
        public double WorkspaceLeft;

        [JsonPropertyName("workspaceWidth")]
        public double WorkspaceWidth;

        [JsonPropertyName("workspaceHeight")]
        public double WorkspaceHeight;

        [JsonPropertyName("workspaceState")]
        public int WorkspaceState;

        // metrics
        [JsonPropertyName("metricsTop")]
        public double MetricsTop;

        [JsonPropertyName("metricsLeft")]
        public double MetricsLeft;

        [JsonPropertyName("metricsWidth")]
        public double MetricsWidth;

        [JsonPropertyName("metricsHeight")]
        public double MetricsHeight;

        [JsonPropertyName("metricsState")]
        public int MetricsState;

        /// <summary>
        /// Stays 0 until set, because the field has no initializer; only Reset gives it 200.
        /// </summary>
        [JsonPropertyName("metricsLeftSidebarWidth")]
        public int MetricsLeftSidebarWidth;

        [JsonPropertyName("isMetricsHideLeftSideBar")]
        public bool IsMetricsHideLeftSideBar;

        [JsonPropertyName("isMetricsShowAssistant")]
        public bool IsMetricsShowAssistant;

        [JsonPropertyName("metricsAssistantWidth")]
        public int MetricsAssistantWidth;

        [JsonPropertyName("isDiagramShowAssistant")]
        public bool IsDiagramShowAssistant;

        [JsonPropertyName("diagramAssistantWidth")]
        public int DiagramAssistantWidth;

        // plugin
        [JsonPropertyName("pluginManagerTop")]
        public double PluginManagerTop;

        [JsonPropertyName("pluginManagerLeft")]
        public double PluginManagerLeft;

        // web view
        [JsonPropertyName("webViewTop")]
        public double WebViewTop;

        [JsonPropertyName("webViewLeft")]
        public double WebViewLeft;

        [JsonPropertyName("webViewWidth")]
        public double WebViewWidth;

        [JsonPropertyName("webViewHeight")]
        public double WebViewHeight;

        [JsonPropertyName("webViewState")]
        public int WebViewState;

        // Sticky Quicklook
        [JsonPropertyName("stickyQuicklookTop")]
        public double StickyQuicklookTop;

        [JsonPropertyName("stickyQuicklookLeft")]
        public double StickyQuicklookLeft;

        [JsonPropertyName("stickyQuicklookWidth")]
        public double StickyQuicklookWidth;

        [JsonPropertyName("stickyQuicklookHeight")]
        public double StickyQuicklookHeight;

        [JsonPropertyName("stickyQuicklookState")]
        public int StickyQuicklookState;

        /// <summary>
        /// Both sidebar widths start at 0 on a new instance. Reset sets them to 200 in a single
        /// chained assignment.
        /// </summary>
        [JsonPropertyName("leftSidebarWidth")]
        public int LeftSidebarWidth;

        [JsonPropertyName("rightSidebarWidth")]
        public int RightSidebarWidth;

        [JsonPropertyName("consoleBottomBarHeight")]
        public int ConsoleBottomBarHeight;


        [JsonPropertyName("isHideLeftSideBar")]
        public bool IsHideLeftSideBar;

        [JsonPropertyName("isHideRightSideBar")]
        public bool IsHideRightSideBar;

        [JsonPropertyName("isHideBottomBar")]
        public bool IsHideBottomBar;

        [JsonPropertyName("IsDisableAssistantTab")]
        public bool IsDisableAssistantTab;

        [JsonPropertyName("queryEditorPanePosition")]
        public double QueryEditorPanePosition;

        /// <summary>
        /// Raw stored size. GetDataFontSize raises anything below
        /// SettingConstants.DATA_MIN_FONT_SIZE, including the default 0, up to that minimum.
        /// </summary>
        [JsonPropertyName("dataFontSize")]
        public double DataFontSize;

        [JsonPropertyName("isCountRowExactly")]
        public bool IsCountRowExactly;

        [JsonPropertyName("AutoHideTableScollers")]
        public bool AutoHideTableScollers;

        /// <summary>
        /// A value of 0 or below means no limit has been chosen, and GetMaxRowCountExactly then
        /// returns 1000000.
        /// </summary>
        [JsonPropertyName("maxRowCountExactly")]
        public int MaxRowCountExactly;

        [JsonPropertyName("IsEnabledAutoPrettyJson")]
        public bool IsEnabledAutoPrettyJson = true;

        /// <summary>
        /// Read through GetDataFontFamily, which puts "Consolas" in place of a blank name before
        /// FontUtils.GetSafeFontFamilyName checks it.
        /// </summary>
        [JsonPropertyName("dataFontFamily")]
        public string DataFontFamily = "Consolas";

        [JsonPropertyName("dataFontStyle")]
        public string DataFontStyle = "Normal";

        [JsonPropertyName("dataFontWeight")]
        public string DataFontWeight = "Normal";

        /// <summary>
        /// GetEditorFontSize raises this to SettingConstants.EDITOR_MIN_FONT_SIZE when it is lower,
        /// so the default 0 never reaches the editor.
        /// </summary>
        [JsonPropertyName("editorFontSize")]
        public double EditorFontSize;

        [JsonPropertyName("editorFontFamily")]
        public string EditorFontFamily = "Consolas";

        [JsonPropertyName("editorFontStyle")]
        public string EditorFontStyle = "Normal";

        [JsonPropertyName("editorFontWeight")]
        public string EditorFontWeight = "Normal";

        /// <summary>
        /// GetEditorLineHeight treats anything below 1, including the default 0, as 1.
        /// </summary>
        [JsonPropertyName("editorLineHeight")]
        public double EditorLineHeight;

        /// <summary>
        /// GetLeftSideBarFontSize floors this at 12, so the default 0 reads as 12.
        /// </summary>
        [JsonPropertyName("leftSidebarFontSize")]
        public double LeftSidebarFontSize;

        [JsonPropertyName("leftSidebarFontFamily")]
        public string LeftSidebarFontFamily = "Consolas";

        [JsonPropertyName("leftSidebarFontStyle")]
        public string LeftSidebarFontStyle = "Normal";

        [JsonPropertyName("leftSidebarFontWeight")]
        public string LeftSidebarFontWeight = "Normal";

        [JsonPropertyName("hideOpenContainingFolderAfterExport")]
        public bool HideOpenContainingFolderAfterExport;

        [JsonPropertyName("warnWritesWithoutWhere")]
        public bool WarnWritesWithoutWhere = true;

        [JsonPropertyName("disableAutoUppercaseKeyword")]
        public bool DisableAutoUppercaseKeyword;

        [JsonPropertyName("enableAutoPrefixSchema")]
        public bool EnableAutoPrefixSchema;

        [JsonPropertyName("defaultExecuteMode")]
        public int DefaultExecuteMode;

        [JsonPropertyName("favoriteSortKey")]
        public int FavoriteSortKey;

        [JsonPropertyName("recentMatchedKeywords")]
        public List<string> RecentMatchedKeywords = new List<string>();

        [JsonPropertyName("disableAutoSuggestion")]
        public bool DisableAutoSuggestion;

        [JsonPropertyName("disableSplitQueryResult")]
        public bool DisableSplitQueryResult;

        [JsonPropertyName("enableQueryParams")]
        public bool EnableQueryParams;

        [JsonPropertyName("enableSearchVariableInString")]
        public bool EnableSearchVariableInString;

        [JsonPropertyName("queryParamsRegex")]
        public int QueryParamsRegex;

        [JsonPropertyName("showInvisibleCharacters")]
        public bool ShowInvisibleCharacters;

        [JsonPropertyName("disableWrapLinesToEditorWidth")]
        public bool DisableWrapLinesToEditorWidth;

        /// <summary>
        /// GetSQLFormatterOptions turns on tabs for every value except 1, so the default 0 means
        /// tabs.
        /// </summary>
        [JsonPropertyName("indentType")]
        public int IndentType;

        /// <summary>
        /// Only sizes listed in SettingConstants.IndentSizes are honoured. Any other value makes
        /// GetEditorIndentSize return 4.
        /// </summary>
        [JsonPropertyName("tabWidthSpaces")]
        public int TabWidthSpaces;

        /// <summary>
        /// Only "tabularLeft" and "tabularRight" are recognised, with exact case. Any other string,
        /// including null, reads as "standard".
        /// </summary>
        [JsonPropertyName("indentStyle")]
        public string IndentStyle = "standard";

        [JsonPropertyName("RestoreRecentQueries")]
        public int RestoreRecentQueries;

        [JsonPropertyName("keymapOverrides")]
        public Dictionary<string, KeymapShortcutSetting> KeymapOverrides = new Dictionary<string, KeymapShortcutSetting>();

        [JsonPropertyName("disableAutocompleteForTable")]
        public bool DisableAutocompleteForTable;

        [JsonPropertyName("disableAutocompleteForKeyword")]
        public bool DisableAutocompleteForKeyword;

        [JsonPropertyName("disableHighlightCurrentQuery")]
        public bool DisableHighlightCurrentQuery;

        [JsonPropertyName("doubleClickToInsertFavorite")]
        public bool DoubleClickToInsertFavorite;

        [JsonPropertyName("querySearchMatchCase")]
        public bool QuerySearchMatchCase;

        [JsonPropertyName("querySearchWholeWord")]
        public bool QuerySearchWholeWord;

        [JsonPropertyName("querySearchRegex")]
        public bool QuerySearchRegex;

        [JsonPropertyName("rowSearchMatchCase")]
        public bool RowSearchMatchCase;

        [JsonPropertyName("rowSearchWholeWord")]
        public bool RowSearchWholeWord;

        [JsonPropertyName("rowSearchRegex")]
        public bool RowSearchRegex;

        [JsonPropertyName("historyRetentionYears")]
        public int HistoryRetentionYears;

        [JsonPropertyName("historyRetentionAsked")]
        public bool HistoryRetentionAsked;

        [JsonPropertyName("disableAutoSaveFavorites")]
        public bool DisableAutoSaveFavorites;

        [JsonPropertyName("returnOnError")]
        public bool ReturnOnError;

        // advanced filter
        [JsonPropertyName("defaultAvancedFilterOperator")]
        public string DefaultAvancedFilterOperator = "=";

        /// <summary>
        /// GetDefaultAdvancedFilterColumn accepts "Primary key (if exist)" and "Any column",
        /// trimmed and in any case. Anything else reads as "Raw SQL".
        /// </summary>
        [JsonPropertyName("defaultAvancedFilterColumn")]
        public string DefaultAvancedFilterColumn = "Raw SQL";

        [JsonPropertyName("defaultAvancedFilterState")]
        public string DefaultAvancedFilterState = "auto";

        // themes
        [JsonPropertyName("themeName")]
        public string ThemeName = "Dark"; // Default theme when app started

        [JsonPropertyName("defaultDarkTheme")]
        public string DefaultDarkTheme = "Dark"; // Default dark theme when system is in dark mode

        [JsonPropertyName("defaultLightTheme")]
        public string DefaultLightTheme = "Light"; // Default light theme when system is in light mode

        /// <summary>
        /// The outer key is a theme name and the inner map goes from a colour key name to a hex
        /// colour without a leading '#', as SaveThemeColor writes it. MigrateThemeKeys rewrites the
        /// inner maps once, while ThemeColorKeyVersion is below 1.
        /// </summary>
        [JsonPropertyName("themes")]
        public Dictionary<string, Dictionary<string, string>> Themes
            = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Written by SaveThemeColor when ThemeCatalog reports the current theme as built in.
        /// SaveThemeColor also re-creates this map if deserialization left it null.
        /// </summary>
        [JsonPropertyName("builtInThemeOverrides")]
        public Dictionary<string, Dictionary<string, string>> BuiltInThemeOverrides
            = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Has no initializer, so it is null unless loaded or assigned. While it is null the
        /// WhenWritingNull condition leaves the "gitThemeDefinitions" key out of the output. Reset
        /// sets it back to null.
        /// </summary>
        [JsonPropertyName("gitThemeDefinitions")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, Dictionary<string, string>> LegacyGitThemeDefinitions;

        /// <summary>
        /// 0 means the Themes keys have not been normalized yet. MigrateThemeKeys sets it to 1 and
        /// saves, so later runs skip the migration.
        /// </summary>
        [JsonPropertyName("themeColorKeyVersion")]
        public int ThemeColorKeyVersion;

        // tags
        [JsonPropertyName("tags")]
        public Dictionary<string, string> Tags = new Dictionary<string, string>();

        // export
        [JsonPropertyName("exportTableCSVNotConvertNullToEmpty")]
        public bool ExportTableCSVNotConvertNullToEmpty;

        [JsonPropertyName("exportTableCSVReplaceLineBreakWithSpace")]
        public bool ExportTableCSVReplaceLineBreakWithSpace;

        [JsonPropertyName("exportTableCSVNotIncludeFieldName")]
        public bool ExportTableCSVNotIncludeFieldName;

        [JsonPropertyName("exportTableCSVSwap")]
        public string ExportTableCSVSwap = "";

        [JsonPropertyName("exportTableCSVTerminate")]
        public string ExportTableCSVTerminate = ",";

        [JsonPropertyName("exportTableCSVDecimal")]
        public string ExportTableCSVDecimal = ".";

        [JsonPropertyName("exportTableCSVLineBreak")]
        public int ExportTableCSVLineBreak;

        [JsonPropertyName("exportTableSQLDropIfExist")]
        public bool ExportTableSQLDropIfExist;

        [JsonPropertyName("exportTableSQLNotIncludeStructure")]
        public bool ExportTableSQLNotIncludeStructure;

        [JsonPropertyName("exportTableSQLNotIncludeContent")]
        public bool ExportTableSQLNotIncludeContent;

        [JsonPropertyName("exportTableSQLCompressGzip")]
        public bool ExportTableSQLCompressGzip;

        [JsonPropertyName("exportFileNamePatterns")]
        public List<string> ExportFileNamePatterns = new List<string>();

        // favorites
        [JsonPropertyName("favorites")]
        public List<Dictionary<string, string>> Favorites
            = new List<Dictionary<string, string>>();

        [JsonPropertyName("recentOpenedFavoriteGroups")]
        public List<string> RecentOpenedFavoriteGroups
            = new List<string>();

        // variables
        [JsonPropertyName("variables")]
        public List<Dictionary<string, string>> Variables
            = new List<Dictionary<string, string>>();

        // json
        [JsonPropertyName("jsonPanedWidth")]
        public double JsonPanedWidth;

        // FK Preview
        [JsonPropertyName("foreignKeyPaneHeight")]
        public double ForeignKeyPaneHeight;

        // safe mode
        [JsonPropertyName("defaultSafeMode")]
        public int DefaultSafeMode = 0;

        [JsonPropertyName("defaultAdvancedSafeMode")]
        public int DefaultAdvancedSafeMode = 0;

        // extensions
        [JsonPropertyName("backupFileNamePatterns")]
        public List<string> BackupFileNamePatterns = new List<string>();

        // shared
        [JsonPropertyName("sharedConnectionPath")]
        public string SharedConnectionPath = "";

        [JsonPropertyName("sharedQueryPath")]
        public string SharedQueryPath = "";

        [JsonPropertyName("sharedTempPath")]
        public string SharedTempPath = "";

        // general
        [JsonPropertyName("language")]
        public string Language = "en-US";

        [JsonPropertyName("workspaceTabMode")]
        public int WorkspaceTabMode;

        [JsonPropertyName("isDisableLicenseExpirationPopup")]
        public bool IsDisableLicenseExpirationPopup;

        [JsonPropertyName("ProgressBarStyleID")]
        public int ProgressBarStyleID = 1;

        [JsonPropertyName("isDisableRowNumbersInItemViews")]
        public bool IsDisableRowNumbersInItemViews;

        [JsonPropertyName("isDisableRowNumbersInQueryResults")]
        public bool IsDisableRowNumbersInQueryResults;
        
        [JsonPropertyName("HideTableColumnOnSidebar")]
        public bool HideTableColumnOnSidebar;

        [JsonPropertyName("SortTableColumnOnSidebar")]
        public int SortTableColumnOnSidebar;
        
        [JsonPropertyName("isEnableSSHDebugLog")]
        public bool IsEnableSSHDebugLog;
        /// <summary>
        /// GetQueryResponseTimeout accepts 1 through 86400 inclusive and turns anything outside
        /// that range into 300. For example, 0 becomes 300 and 90000 becomes 300.
        /// </summary>
        public const int QueryResponseTimeoutDefault = 300;
        public const int QueryResponseTimeoutMax = 86400;

        [JsonPropertyName("keepConnectionAlive")]
        public bool KeepConnectionAlive = true;
        /// <summary>
        /// Starts at QueryResponseTimeoutDefault. Read it through GetQueryResponseTimeout to get
        /// the range check.
        /// </summary>
        [JsonPropertyName("queryResponseTimeout")]
        public int QueryResponseTimeout = QueryResponseTimeoutDefault; 

        [JsonPropertyName("searchMatchingStategy")]
        public string SearchMatchingStategy = "fuzzy";

        [JsonPropertyName("defaultAvancedFilterColumnSort")]
        public int DefaultAvancedFilterColumnSort = 0;
        
        [JsonPropertyName("emptyStateEnabled")]
        public bool EmptyStateEnabled;
        
        [JsonPropertyName("defaultAIVendor")]
        public string DefaultAIVendor = "";
        
        [JsonPropertyName("defaultAIModel")]
        public string DefaultAIModel = "";
        
        [JsonPropertyName("mcpServerEnabled")]
        public bool MCPServerEnabled;
        
        [JsonPropertyName("mcpServerPortMode")]
        public string MCPServerPortMode = "fixed";
        
        /// <summary>
        /// GetMCPServerPort honours only 32000 through 61000 inclusive and otherwise returns 51003,
        /// which is also this default. For example, 8080 reads as 51003.
        /// </summary>
        [JsonPropertyName("mcpServerPort")]
        public int MCPServerPort = 51003;
        
        [JsonPropertyName("mcpAllowRemoteConnections")]
        public bool MCPAllowRemoteConnections;
        
        [JsonPropertyName("mcpEnableQueryApproval")]
        public bool MCPEnableQueryApproval = true;
        
        [JsonPropertyName("mcpAutoGenerateMelsaVelMCPAccessToken")]
        public bool MCPAutoGenerateMelsaVelMCPAccessToken = true;
        
        [JsonPropertyName("mcpActivityDetailsHeight")]
        public double MCPActivityDetailsHeight = 312;
        
        /// <summary>
        /// GetDefaultTableOrderByForExport passes this through, except that 2 becomes 0.
        /// </summary>
        [JsonPropertyName("DefaultTableOrderBy")]
        public int DefaultTableOrderBy;

        // System state
        private string _originalState = "";

        /// <summary>
        /// Restores only the fields listed here: the list collections become new empty lists, the
        /// theme names and maps are reset, sidebar widths become 200, and the five built-in tags
        /// get empty colours that make GetTagColorFor use resource brushes. Window bounds, fonts
        /// and every unlisted field keep their current values. Reset neither saves nor takes a new
        /// snapshot, so a later Save compares against the state from before the reset.
        /// </summary>
        public void Reset()
        {
            RecentMatchedKeywords = new List<string>();
            Favorites = new List<Dictionary<string, string>>();
            BackupFileNamePatterns = new List<string>();
            ExportFileNamePatterns = new List<string>();
            RecentOpenedFavoriteGroups = new List<string>();
            Variables = new List<Dictionary<string, string>>();
            // reset themes
            ThemeName = "Dark";
            Themes = new Dictionary<string, Dictionary<string, string>>();
            BuiltInThemeOverrides = new Dictionary<string, Dictionary<string, string>>();
            // Setting this to null, rather than to an empty map, drops the "gitThemeDefinitions"
            // key from the next serialization because of its WhenWritingNull condition.
            LegacyGitThemeDefinitions = null;
            DefaultDarkTheme = "Dark";
            DefaultLightTheme = "Light";
            // The chained assignment sets both sidebar widths to 200.
            LeftSidebarWidth = RightSidebarWidth = 200;
            MetricsLeftSidebarWidth = 200;
            SearchMatchingStategy = "fuzzy";
            IsEnabledAutoPrettyJson = true;
            ProgressBarStyleID = 1;
            // reset tags
            Tags = new Dictionary<string, string>()
            {
                { "local", "" },
                { "testing", "" },
                { "staging", "" },
                { "development", "" },
                { "production", "" },
            };
        }

        /// <summary>
        /// Keeps the serialized JSON as the baseline for HasChanges. If Clone fails, the baseline
        /// becomes "", which can never equal real serialized output (that is at least "{}"), so the
        /// next Save writes.
        /// </summary>
        private void TrackChanges()
        {
            _originalState = this.Clone();
        }

        /// <summary>
        /// Compares the whole serialized object as text, so a change to any serialized field,
        /// including entries inside the nested dictionaries and lists, counts. Before
        /// InitializeTracking runs, the baseline is still "", so this returns true. On a
        /// serialization error it returns true, so Save still tries to write instead of silently
        /// skipping.
        /// </summary>
        public bool HasChanges()
        {
            try
            {
                // not compare 2 object without convert to string
                // so we use JsonSerializer to convert Settings to string then compare
                var currentState = JsonSerializer.Serialize(this, SettingConstants.JsonOptions);
                // The comparison is ordinal string equality, so it detects any difference in the
                // JSON text, including differences in key order.
                return !currentState.Equals(_originalState);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile($"Error while serialize setting: {ex.Message}");
                // Returning true makes Save go ahead; Save will then call the same serializer
                // again inside SettingService.SaveSettings.
                return true;
            }
        }

        /// <summary>
        /// Writes to SettingConstants.JsonSettingPath only when HasChanges reports a difference,
        /// then takes a new snapshot. If SaveSettings throws, TrackChanges is never reached, so the
        /// old baseline stays and the next Save tries again.
        /// </summary>
        public void Save()
        {
            if (this.HasChanges() == false)
            {
                AppDelegate.LogFile("Setting not change");
                return;
            }

            AppDelegate.LogFile("Save setting");

            // save to file
            SettingService.SaveSettings(SettingConstants.JsonSettingPath, this);
            // Re-snapshotting after the write is what makes a second Save with no edits in between
            // log "Setting not change" and skip the write.
            TrackChanges();
        }

        /// <summary>
        /// Returns the serialized JSON text, not a new Setting. It returns "" when serialization
        /// throws, and TrackChanges relies on that "" never matching real output.
        /// </summary>
        public string Clone()
        {
            try
            {
                return JsonSerializer.Serialize(this, SettingConstants.JsonOptions);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Could not clone Setting file: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns this so the call can be chained onto a freshly loaded instance, making its
        /// loaded state the baseline that later edits are compared with.
        /// </summary>
        public Setting InitializeTracking()
        {
            TrackChanges();
            return this;
        }

        /// <summary>
        /// Runs only while ThemeColorKeyVersion is below 1. It passes every user theme's colour map
        /// through ThemeFileFormat.Normalize with true, and leaves BuiltInThemeOverrides untouched.
        /// The final Save always writes when the version was 0, because the version change alone
        /// changes the serialized text.
        /// </summary>
        public void MigrateThemeKeys()
        {
            if (this.ThemeColorKeyVersion >= 1)
            {
                return;
            }

            // Building a new dictionary and then swapping it in avoids changing Themes while the
            // foreach enumerates it.
            var normalizedThemes = new Dictionary<string, Dictionary<string, string>>();
            foreach (var kvp in Themes)
            {
                normalizedThemes[kvp.Key] = ThemeFileFormat.Normalize(kvp.Value, true);
            }

            Themes = normalizedThemes;
            ThemeColorKeyVersion = 1;
            Save();
        }

        /// <summary>
        /// Restorable only when the saved size is at least 600 by 400 and the whole rectangle fits
        /// the working area of the screen under its top-left corner. The workspace, metrics and
        /// sticky quicklook checks below use the same limits.
        /// </summary>
        public bool WelcomeRestoreable()
        {
            return CheckWindowRestorable(
                WelcomeLeft,
                WelcomeTop,
                WelcomeWidth,
                WelcomeHeight,
                600,
                400);
        }

        public bool WorkspaceRestoreable()
        {
            return CheckWindowRestorable(
                WorkspaceLeft,
                WorkspaceTop,
                WorkspaceWidth,
                WorkspaceHeight,
                600,
                400);
        }

        public bool MetricsRestoreable()
        {
            return CheckWindowRestorable(
                MetricsLeft,
                MetricsTop,
                MetricsWidth,
                MetricsHeight,
                600,
                400);
        }

        /// <summary>
        /// Checks the widened bounds from WebViewRestoreBounds with a minimum of 0 by 0. Because
        /// those bounds are always at least 800 by 600, the size test always passes, and the result
        /// depends only on whether the rectangle fits the screen. For example, a stored size of 0
        /// by 0 at (100, 100) is tested as 800 by 600 at (100, 100).
        /// </summary>
        public bool WebViewRestorable()
        {
            var bounds = WebViewRestoreBounds();
            return CheckWindowRestorable(
                bounds.Left,
                bounds.Top,
                bounds.Width,
                bounds.Height,
                0,
                0);
        }

        /// <summary>
        /// Keeps the stored position but raises the size to at least 800 by 600. For example, a
        /// stored width of 500 and height of 900 give bounds of 800 by 900.
        /// </summary>
        public Bounds WebViewRestoreBounds()
        {
            return new Bounds(
                WebViewLeft,
                WebViewTop,
                Math.Max(WebViewWidth, 800),
                Math.Max(WebViewHeight, 600));
        }

        public bool StickyQuicklookRestorable()
        {
            return CheckWindowRestorable(
                StickyQuicklookLeft,
                StickyQuicklookTop,
                StickyQuicklookWidth,
                StickyQuicklookHeight,
                600,
                400);
        }

        /// <summary>
        /// Finds the screen by the top-left point only, then rejects the window if it is too small
        /// or any edge lies outside that screen's working area. For example, with a working area
        /// whose left is 0 and width is 1920, a window at left 1500 with width 600 reaches 2100 and
        /// fails. This also means a window spanning two monitors is never restorable.
        /// </summary>
        private bool CheckWindowRestorable(double left, double top, double width, double height, double minWidth, double minHeight)
        {
            // The working-area lookup runs before the size test even when the size test alone
            // would already fail.
            var screenRect = ScreenUtils.WorkingAreaAt(new Point(left, top));

            if (width < minWidth || height < minHeight)
            {
                return false;
            }

            if (left < screenRect.Left || top < screenRect.Top ||
                left + width > screenRect.Left + screenRect.Width ||
                top + height > screenRect.Top + screenRect.Height)
            {
                return false;
            }

            return true;
        }

        public string GetDataFontFamily()
        {
            // Blank or whitespace-only names become "Consolas" before
            // FontUtils.GetSafeFontFamilyName checks them.
            return FontUtils.GetSafeFontFamilyName(string.IsNullOrWhiteSpace(DataFontFamily) ? "Consolas" : DataFontFamily);
        }

        public string GetDataFontStyle()
        {
            // Unlike GetLeftSideBarFontStyle, a blank style gives "" here rather than "Normal", so
            // callers must handle an empty result.
            if (string.IsNullOrWhiteSpace(DataFontStyle)) return "";
            return DataFontStyle;
        }

        public string GetDataFontWeight()
        {
            // A blank weight also gives "", so callers need their own default.
            if (string.IsNullOrWhiteSpace(DataFontWeight)) return "";
            return DataFontWeight;
        }

        /// <summary>
        /// Returns a float. Values at or above SettingConstants.DATA_MIN_FONT_SIZE pass through,
        /// and anything lower, including 0 or a negative value, becomes that minimum.
        /// </summary>
        public float GetDataFontSize()
        {
            if (DataFontSize >= SettingConstants.DATA_MIN_FONT_SIZE)
            {
                return (float)DataFontSize;
            }
            return SettingConstants.DATA_MIN_FONT_SIZE;
        }

        public string GetEditorFontFamily()
        {
            // Uses the same whitespace-aware fallback to "Consolas" as the data font.
            return FontUtils.GetSafeFontFamilyName(string.IsNullOrWhiteSpace(EditorFontFamily) ? "Consolas" : EditorFontFamily);
        }

        public string GetEditorFontStyle()
        {
            // Returns "" for a blank style, the same as the data font.
            if (string.IsNullOrWhiteSpace(EditorFontStyle)) return "";
            return EditorFontStyle;
        }

        public string GetEditorFontWeight()
        {
            if (string.IsNullOrWhiteSpace(EditorFontWeight)) return "";
            return EditorFontWeight;
        }

        /// <summary>
        /// Works the same way as GetDataFontSize, but with SettingConstants.EDITOR_MIN_FONT_SIZE as
        /// the minimum.
        /// </summary>
        public float GetEditorFontSize()
        {
            if (EditorFontSize >= SettingConstants.EDITOR_MIN_FONT_SIZE)
            {
                return (float)EditorFontSize;
            }
            return SettingConstants.EDITOR_MIN_FONT_SIZE;
        }

        /// <summary>
        /// Clamps to a minimum multiplier of 1. For example, 0.8 or the default 0 both give 1, and
        /// 1.5 passes through.
        /// </summary>
        public double GetEditorLineHeight()
        {
            if (EditorLineHeight >= 1) return EditorLineHeight;
            return 1;
        }

        public string GetLeftSideBarFontFamily()
        {
            // Only null or empty is replaced with "Consolas" here. A name made of spaces is passed
            // on as it is.
            return FontUtils.GetSafeFontFamilyName(string.IsNullOrEmpty(LeftSidebarFontFamily) ? "Consolas" : LeftSidebarFontFamily);
        }

        public string GetLeftSideBarFontStyle()
        {
            // Only null or empty becomes "Normal". Whitespace is returned unchanged, unlike the
            // weight check below.
            if (string.IsNullOrEmpty(LeftSidebarFontStyle)) return "Normal";
            return LeftSidebarFontStyle;
        }

        public string GetLeftSideBarFontWeight()
        {
            if (string.IsNullOrWhiteSpace(LeftSidebarFontWeight)) return "Normal";
            return LeftSidebarFontWeight;
        }

        /// <summary>
        /// Floors at 12, so 10 becomes 12 and 14 stays 14.
        /// </summary>
        public double GetLeftSideBarFontSize()
        {
            if (LeftSidebarFontSize >= 12) return LeftSidebarFontSize;
            return 12;
        }

        /// <summary>
        /// Resolves the colour for the active theme. It asks ThemeCatalog for the stored value of
        /// the key's name, using this instance's maps, then parses the value into a brush. If the
        /// lookup misses or the value does not parse, it returns the built-in default brush for the
        /// key.
        /// </summary>
        public SolidColorBrush GetThemeColorFor(ColorKeys key)
        {
            var keyName = key.ToString();
            var theme = TPTheme.GetThemeName(TPTheme.Current);

            if (ThemeCatalog.TryGetThemeValue(theme, this, keyName, out var value)
                && ThemeFileFormat.TryGetColorBrush(value, out var brush))
            {
                return brush;
            }

            return ThemeFileFormat.GetDefaultBrush(key);
        }

        /// <summary>
        /// Goes through GetThemeColorFor, so the hex string reflects the same lookup and the same
        /// defaults.
        /// </summary>
        public string GetThemeHexStringFor(ColorKeys key)
        {
            return ColorUtils.ToHexString(GetThemeColorFor(key));
        }

        /// <summary>
        /// 1000000 is the row limit used whenever MaxRowCountExactly is 0 or below.
        /// </summary>
        public int GetMaxRowCountExactlyDefault()
        {
            return 1000000;
        }

        public int GetMaxRowCountExactly()
        {
            if (MaxRowCountExactly <= 0)
            {
                return GetMaxRowCountExactlyDefault();
            }
            return MaxRowCountExactly;
        }

        /// <summary>
        /// Rejects values below 1 and values above QueryResponseTimeoutMax. For example, 86400 is
        /// kept and 86401 becomes 300.
        /// </summary>
        public int GetQueryResponseTimeout()
        {
            if (QueryResponseTimeout < 1 || QueryResponseTimeout > QueryResponseTimeoutMax)
            {
                return QueryResponseTimeoutDefault;
            }
            return QueryResponseTimeout;
        }
        
        /// <summary>
        /// Both bounds are inclusive, so 32000 and 61000 are kept, while 31999 becomes 51003.
        /// </summary>
        public int GetMCPServerPort()
        { 
            if (MCPServerPort < 32000 || MCPServerPort > 61000)
            {
                return 51003;
            }
            return MCPServerPort;
        }

        /// <summary>
        /// For the current theme, compares the new colour with the colour the theme already
        /// inherits. GridHeaderBackground checks against the inherited header background, and every
        /// other key checks against the catalog baseline. A colour equal to that baseline removes
        /// any existing override instead of storing it. Otherwise the hex value without '#' goes
        /// into BuiltInThemeOverrides or Themes. Nothing is saved to disk here; callers must call
        /// Save.
        /// </summary>
        public void SaveThemeColor(SolidColorBrush color, ColorKeys key)
        {
            var keyName = key.ToString();
            var theme = TPTheme.GetThemeName(TPTheme.Current);
            // storedHeaderBackground receives the baseline colour from whichever branch runs, so
            // it holds the comparison colour for every key, not only the header.
            var storedBaseline = key == ColorKeys.GridHeaderBackground
                ? ThemeCatalog.TryGetInheritedHeaderBackground(theme, this, out var storedHeaderBackground)
                : ThemeCatalog.TryGetBaselineColor(theme, this, key, out storedHeaderBackground);

            // Color equality compares all four ARGB channels, so a colour that differs only in
            // alpha is still stored as an override.
            if (storedBaseline && color.Color == storedHeaderBackground)
            {
                // The null-conditional call does nothing when the theme has no override map.
                // Returning here keeps overrides from duplicating the baseline.
                ThemeCatalog.GetOverrides(theme, this)?.Remove(keyName);
                return;
            }

            // ??= also assigns the new map back to the field, so a null BuiltInThemeOverrides is
            // replaced before anything is added to it.
            var themes = ThemeCatalog.IsBuiltIn(theme, this) ? BuiltInThemeOverrides ??= new Dictionary<string, Dictionary<string, string>>() : Themes;

            // add new theme
            if (!themes.ContainsKey(theme))
            {
                themes.Add(theme, new Dictionary<string, string>());
            }

            // object data
            var data = themes[theme];

            // Both branches write the same value; the check only chooses between overwriting an
            // entry and adding a new one.
            if (data.ContainsKey(keyName))
            {
                data[keyName] = ColorUtils.ToHexString(color).TrimStart('#');
            }
            else
            {
                data.Add(keyName, ColorUtils.ToHexString(color).TrimStart('#'));
            }
        }

        /// <summary>
        /// Null is handled by the ?. operator, and any value other than "Contains" falls back to
        /// "=".
        /// </summary>
        public string GetDefaultAdvancedFilterOperator()
        {
            return string.Equals(DefaultAvancedFilterOperator?.Trim(), "Contains", StringComparison.OrdinalIgnoreCase)
                ? "Contains"
                : "=";
        }

        /// <summary>
        /// Returns the canonical spelling of a recognised choice. For example, " any COLUMN " gives
        /// "Any column".
        /// </summary>
        public string GetDefaultAdvancedFilterColumn()
        {
            var column = DefaultAvancedFilterColumn?.Trim();
            if (string.Equals(column, "Primary key (if exist)", StringComparison.OrdinalIgnoreCase))
            {
                return "Primary key (if exist)";
            }

            if (string.Equals(column, "Any column", StringComparison.OrdinalIgnoreCase))
            {
                return "Any column";
            }

            return "Raw SQL";
        }

        /// <summary>
        /// Only blank values are replaced with "auto". Any other string is returned unchecked.
        /// </summary>
        public string GetDefaultAdvancedFilterState()
        {
            if (string.IsNullOrWhiteSpace(DefaultAvancedFilterState)) return "auto";
            return DefaultAvancedFilterState;
        }

        /// <summary>
        /// A known key with a non-empty stored colour is parsed by ColorUtils.GetColor. An empty
        /// entry, such as one seeded by Reset, falls through to the resource brush for the five
        /// built-in keys, and any other key gets ConnectionDefaultColorBrush. The key must not be
        /// null, because Dictionary.ContainsKey throws on a null key.
        /// </summary>
        public SolidColorBrush GetTagColorFor(string key)
        {
            if (Tags.ContainsKey(key))
            {
                var keyColor = Tags[key];
                if (keyColor != null && !string.IsNullOrEmpty(keyColor))
                {
                    return ColorUtils.GetColor(keyColor);
                }
            }

            // if not found, we try to find inside default values
            switch (key)
            {
                case "local":
                    return ColorUtils.GetResource("ConnectionLocalColorBrush");
                case "testing":
                    return ColorUtils.GetResource("ConnectionTestingColorBrush");
                case "staging":
                    return ColorUtils.GetResource("ConnectionStagingColorBrush");
                case "development":
                    return ColorUtils.GetResource("ConnectionDevelopmentColorBrush");
                case "production":
                    return ColorUtils.GetResource("ConnectionProductionColorBrush");
                default:
                    return ColorUtils.GetResource("ConnectionDefaultColorBrush");
            }
        }

        /// <summary>
        /// Stores the colour as ColorUtils.ToHexString returns it and saves at once. Save still
        /// skips the write when the colour was already stored.
        /// </summary>
        public void SaveTagColorFor(SolidColorBrush color, string key)
        {
            if (Tags.ContainsKey(key))
            {
                Tags[key] = ColorUtils.ToHexString(color);
            }
            else
            {
                Tags.Add(key, ColorUtils.ToHexString(color));
            }
            this.Save();
        }

        /// <summary>
        /// Saves only when the flag actually changes, but always calls
        /// UpdatePropertiesBasedOnLicense on every open WorkspaceWindow. Because it enumerates
        /// Application.Current.Windows, it has to run on the WPF UI thread.
        /// </summary>
        public void SetDisableExpiredLicenseWarning(bool disabled)
        {
            if (IsDisableLicenseExpirationPopup != disabled)
            {
                IsDisableLicenseExpirationPopup = disabled;
                this.Save();
            }

            foreach (var window in Application.Current.Windows)
            {
                if (window is WorkspaceWindow workspaceWindow)
                {
                    workspaceWindow.UpdatePropertiesBasedOnLicense();
                }
            }
        }

        /// <summary>
        /// Honours TabWidthSpaces only when SettingConstants.IndentSizes contains it, and otherwise
        /// returns 4.
        /// </summary>
        public int GetEditorIndentSize()
        {
            if (SettingConstants.IndentSizes.Contains(TabWidthSpaces))
            {
                return TabWidthSpaces;
            }
            return 4;
        }

        public string GetEditorIndentStyle()
        {
            // Matching is exact and case-sensitive, so "TabularLeft" falls to "standard".
            return IndentStyle switch
            {
                "tabularLeft" or "tabularRight" => IndentStyle,
                _ => "standard"
            };
        }

        /// <summary>
        /// Combines the indent size, the tab choice and the indent style into formatter options.
        /// For example, IndentType 1, TabWidthSpaces 2 (if IndentSizes contains 2) and IndentStyle
        /// "tabularRight" give TabWidth 2, UseTabs false and TabularRight. IndentType 0 with
        /// TabWidthSpaces 3 gives tabs with width 4 when 3 is not listed.
        /// </summary>
        public SQLFormatterOptions GetSQLFormatterOptions()
        {
            var options = new SQLFormatterOptions()
            {
                TabWidth = GetEditorIndentSize(),
                UseTabs = IndentType != 1
            };

            // Going through GetEditorIndentStyle means the switch below only ever sees one of the
            // three recognised strings.
            var indentStyle = GetEditorIndentStyle();
            options.IndentStyle = indentStyle switch
            {
                "tabularLeft" => SQLFormatterIndentStyle.TabularLeft,
                "tabularRight" => SQLFormatterIndentStyle.TabularRight,
                _ => SQLFormatterIndentStyle.Standard
            };
            return options;
        }

        /// <summary>
        /// The value 2 becomes 0 and every other value passes through. For example, 1 stays 1 and 2
        /// becomes 0.
        /// </summary>
        public int GetDefaultTableOrderByForExport()
        {
            return this.DefaultTableOrderBy == 2 ? 0 : this.DefaultTableOrderBy;
        }
    }
}
