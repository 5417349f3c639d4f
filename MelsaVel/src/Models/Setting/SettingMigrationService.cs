/*
 * Converts a settings plist into the JSON settings file once, when the plist exists and the JSON
 * file does not. MigratePlistToJson reads and parses the plist. MapToSettingModel copies each
 * known top-level key into a Setting through typed getters, and SaveSettings serializes that
 * Setting with SettingConstants.JsonOptions. The getters share one contract: a missing key, a
 * value of an unexpected type or a conversion that throws yields a default of 0, false, an empty
 * string or an empty collection instead of an error. A partial or hand-edited plist therefore
 * still produces a complete Setting. Each getter also accepts JsonElement values, so it reads
 * either plain CLR objects or JSON-backed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PlistCS;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Models.Setting
{
    public static class SettingMigrationService
    {
        public static void MigratePlistToJson(string plistPath, string jsonPath)
        {
            // This guard makes the migration one-shot: once the JSON file exists, later calls
            // return at once and never overwrite it. Without the second check, settings changed
            // after migration would be replaced by the old plist values.
            if (!File.Exists(plistPath) || File.Exists(jsonPath))
            {
                return;
            }

            try
            {
                var plistContent = File.ReadAllText(plistPath);
                // The whole file is loaded as text and parsed in one call, and only the type of
                // the root is checked afterwards.
                var parsed = Plist.readPlistSource(plistContent);

                // Only a dictionary at the root is mapped. Any other root shape writes nothing, so
                // the JSON file stays absent and the next call tries again.
                if (parsed is Dictionary<string, object> rawDict)
                {
                    var settings = MapToSettingModel(rawDict);
                    SaveSettings(jsonPath, settings);
                }
            }
            catch (Exception ex)
            {
                // Read and parse failures are logged and swallowed, so the caller keeps running
                // with no JSON file written. Save failures never reach here because SaveSettings
                // catches its own.
                AppDelegate.LogFile($"Error migrating settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the Setting key by key, with each plist key spelled the same as the property it
        /// fills. A key absent from raw leaves that property at its getter's default: for example,
        /// a missing WelcomeWidth becomes 0 and a missing Themes becomes an empty dictionary.
        /// Renaming a property here without keeping its string key would silently drop that value.
        /// </summary>
        private static Setting MapToSettingModel(Dictionary<string, object> raw)
        {
            return new Setting
            {
                RecentMatchedKeywords = GetList(raw, "RecentMatchedKeywords"),

                WelcomeTop = GetDouble(raw, "WelcomeTop"),
                WelcomeLeft = GetDouble(raw, "WelcomeLeft"),
                WelcomeWidth = GetDouble(raw, "WelcomeWidth"),
                WelcomeHeight = GetDouble(raw, "WelcomeHeight"),
                WelcomeState = GetInt(raw, "WelcomeState"),
                WorkspaceTop = GetDouble(raw, "WorkspaceTop"),
                WorkspaceLeft = GetDouble(raw, "WorkspaceLeft"),
                WorkspaceWidth = GetDouble(raw, "WorkspaceWidth"),
                WorkspaceHeight = GetDouble(raw, "WorkspaceHeight"),
                WorkspaceState = GetInt(raw, "WorkspaceState"),
                MetricsTop = GetDouble(raw, "MetricsTop"),
                MetricsLeft = GetDouble(raw, "MetricsLeft"),
                MetricsWidth = GetDouble(raw, "MetricsWidth"),
                MetricsHeight = GetDouble(raw, "MetricsHeight"),
                MetricsState = GetInt(raw, "MetricsState"),
                MetricsLeftSidebarWidth = GetInt(raw, "MetricsLeftSidebarWidth"),
                IsMetricsHideLeftSideBar = GetBool(raw, "IsMetricsHideLeftSideBar"),
                PluginManagerTop = GetDouble(raw, "PluginManagerTop"),
                PluginManagerLeft = GetDouble(raw, "PluginManagerLeft"),
                WebViewTop = GetDouble(raw, "WebViewTop"),
                WebViewLeft = GetDouble(raw, "WebViewLeft"),
                WebViewWidth = GetDouble(raw, "WebViewWidth"),
                WebViewHeight = GetDouble(raw, "WebViewHeight"),
                WebViewState = GetInt(raw, "WebViewState"),
                StickyQuicklookTop = GetDouble(raw, "StickyQuicklookTop"),
                StickyQuicklookLeft = GetDouble(raw, "StickyQuicklookLeft"),
                StickyQuicklookWidth = GetDouble(raw, "StickyQuicklookWidth"),
                StickyQuicklookHeight = GetDouble(raw, "StickyQuicklookHeight"),
                StickyQuicklookState = GetInt(raw, "StickyQuicklookState"),
                LeftSidebarWidth = GetInt(raw, "LeftSidebarWidth"),
                RightSidebarWidth = GetInt(raw, "RightSidebarWidth"),
                ConsoleBottomBarHeight = GetInt(raw, "ConsoleBottomBarHeight"),
                IsHideLeftSideBar = GetBool(raw, "IsHideLeftSideBar"),
                IsHideRightSideBar = GetBool(raw, "IsHideRightSideBar"),
                IsHideBottomBar = GetBool(raw, "IsHideBottomBar"),
                IsDisableAssistantTab = GetBool(raw, "IsDisableAssistantTab"),
                QueryEditorPanePosition = GetDouble(raw, "QueryEditorPanePosition"),

                DataFontFamily = GetString(raw, "DataFontFamily"),
                DataFontStyle = GetString(raw, "DataFontStyle"),
                DataFontWeight = GetString(raw, "DataFontWeight"),
                DataFontSize = GetDouble(raw, "DataFontSize"),
                IsCountRowExactly = GetBool(raw, "IsCountRowExactly"),
                MaxRowCountExactly = GetInt(raw, "MaxRowCountExactly"),
                EditorFontFamily = GetString(raw, "EditorFontFamily"),
                EditorFontStyle = GetString(raw, "EditorFontStyle"),
                EditorFontWeight = GetString(raw, "EditorFontWeight"),
                EditorFontSize = GetDouble(raw, "EditorFontSize"),
                EditorLineHeight = GetDouble(raw, "EditorLineHeight"),
                LeftSidebarFontFamily = GetString(raw, "LeftSidebarFontFamily"),
                LeftSidebarFontStyle = GetString(raw, "LeftSidebarFontStyle"),
                LeftSidebarFontWeight = GetString(raw, "LeftSidebarFontWeight"),
                LeftSidebarFontSize = GetDouble(raw, "LeftSidebarFontSize"),

                HideOpenContainingFolderAfterExport = GetBool(raw, "HideOpenContainingFolderAfterExport"),
                DisableAutoUppercaseKeyword = GetBool(raw, "DisableAutoUppercaseKeyword"),
                RestoreRecentQueries = GetInt(raw, "RestoreRecentQueries"),
                EnableAutoPrefixSchema = GetBool(raw, "EnableAutoPrefixSchema"),
                DefaultExecuteMode = GetInt(raw, "DefaultExecuteMode"),
                FavoriteSortKey = GetInt(raw, "FavoriteSortKey"),
                DisableAutoSuggestion = GetBool(raw, "DisableAutoSuggestion"),
                DisableSplitQueryResult = GetBool(raw, "DisableSplitQueryResult"),
                EnableQueryParams = GetBool(raw, "EnableQueryParams"),
                EnableSearchVariableInString = GetBool(raw, "EnableSearchVariableInString"),
                QueryParamsRegex = GetInt(raw, "QueryParamsRegex"),
                ShowInvisibleCharacters = GetBool(raw, "ShowInvisibleCharacters"),
                DisableWrapLinesToEditorWidth = GetBool(raw, "DisableWrapLinesToEditorWidth"),
                IndentType = GetInt(raw, "IndentType"),
                IndentStyle = GetString(raw, "IndentStyle"),
                TabWidthSpaces = GetInt(raw, "TabWidthSpaces"),
                DisableAutocompleteForTable = GetBool(raw, "DisableAutocompleteForTable"),
                DisableAutocompleteForKeyword = GetBool(raw, "DisableAutocompleteForKeyword"),
                DisableHighlightCurrentQuery = GetBool(raw, "DisableHighlightCurrentQuery"),
                DoubleClickToInsertFavorite = GetBool(raw, "DoubleClickToInsertFavorite"),
                DisableAutoSaveFavorites = GetBool(raw, "DisableAutoSaveFavorites"),
                ReturnOnError = GetBool(raw, "ReturnOnError"),

                DefaultAvancedFilterOperator = GetString(raw, "DefaultAvancedFilterOperator"),
                DefaultAvancedFilterColumn = GetString(raw, "DefaultAvancedFilterColumn"),
                DefaultAvancedFilterState = GetString(raw, "DefaultAvancedFilterState"),
                ThemeName = GetString(raw, "ThemeName"),
                DefaultDarkTheme = GetString(raw, "DefaultDarkTheme"),
                DefaultLightTheme = GetString(raw, "DefaultLightTheme"),

                Themes = GetNestedDictionary(raw, "Themes"),
                Tags = GetDictionary(raw, "Tags"),

                ExportTableCSVNotConvertNullToEmpty = GetBool(raw, "ExportTableCSVNotConvertNullToEmpty"),
                ExportTableCSVReplaceLineBreakWithSpace = GetBool(raw, "ExportTableCSVReplaceLineBreakWithSpace"),
                ExportTableCSVNotIncludeFieldName = GetBool(raw, "ExportTableCSVNotIncludeFieldName"),
                ExportTableCSVSwap = GetString(raw, "ExportTableCSVSwap"),
                ExportTableCSVTerminate = GetString(raw, "ExportTableCSVTerminate"),
                ExportTableCSVDecimal = GetString(raw, "ExportTableCSVDecimal"),
                ExportTableCSVLineBreak = GetInt(raw, "ExportTableCSVLineBreak"),
                ExportTableSQLDropIfExist = GetBool(raw, "ExportTableSQLDropIfExist"),
                ExportTableSQLNotIncludeStructure = GetBool(raw, "ExportTableSQLNotIncludeStructure"),
                ExportTableSQLNotIncludeContent = GetBool(raw, "ExportTableSQLNotIncludeContent"),
                ExportTableSQLCompressGzip = GetBool(raw, "ExportTableSQLCompressGzip"),
                ExportFileNamePatterns = GetList(raw, "ExportFileNamePatterns"),
                Favorites = GetListOfDictionaries(raw, "Favorites"),
                RecentOpenedFavoriteGroups = GetList(raw, "RecentOpenedFavoriteGroups"),
                Variables = GetListOfDictionaries(raw, "Variables"),
                BackupFileNamePatterns = GetList(raw, "BackupFileNamePatterns"),

                SharedConnectionPath = GetString(raw, "SharedConnectionPath"),
                SharedQueryPath = GetString(raw, "SharedQueryPath"),
                SharedTempPath = GetString(raw, "SharedTempPath"),
                JsonPanedWidth = GetDouble(raw, "JsonPanedWidth"),
                ForeignKeyPaneHeight = GetDouble(raw, "ForeignKeyPaneHeight"),

                Language = GetString(raw, "Language"),
                DefaultSafeMode = GetInt(raw, "DefaultSafeMode"),
                DefaultAdvancedSafeMode = GetInt(raw, "DefaultAdvancedSafeMode"),
                WorkspaceTabMode = GetInt(raw, "WorkspaceTabMode"),
                IsDisableLicenseExpirationPopup = GetBool(raw, "IsDisableLicenseExpirationPopup"),
                IsDisableRowNumbersInQueryResults = GetBool(raw, "IsDisableRowNumbersInQueryResults"),
                IsEnableSSHDebugLog = GetBool(raw, "IsEnableSSHDebugLog"),
                DefaultAvancedFilterColumnSort = GetInt(raw, "DefaultAvancedFilterColumnSort"),
                DefaultTableOrderBy = GetInt(raw, "DefaultTableOrderBy"),
                SearchMatchingStategy = RegexFilter.NormalizeSearchStrategy(GetString(raw, "SearchMatchingStategy")),
                EmptyStateEnabled = GetBool(raw, "EmptyStateEnabled"),
            };
        }

        /// <summary>
        /// Serializes with the shared SettingConstants.JsonOptions and writes the whole text in one
        /// call. Any serialization or I/O exception is logged and not rethrown, so
        /// MigratePlistToJson cannot tell whether the file was written.
        /// </summary>
        private static void SaveSettings(string filePath, Setting settings)
        {
            try
            {
                var json = JsonSerializer.Serialize(settings, SettingConstants.JsonOptions);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Error saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the value's text: a JsonElement goes through its own ToString and other objects
        /// through object.ToString. A null value, a missing key or a thrown exception all give an
        /// empty string, never null.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            try
            {
                if (dict.TryGetValue(key, out var val))
                {
                    if (val is JsonElement element)
                        return element.ToString(); // JsonElement.ToString() returns raw value (without quotes for strings)
                    return val?.ToString() ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Reads an integer. A numeric JsonElement uses GetInt32, and anything else goes through
        /// Convert.ToInt32, which rounds fractional doubles to the nearest even integer (2.5 gives
        /// 2, 3.5 gives 4) and parses numeric strings ("12" gives 12). Non-numeric text,
        /// out-of-range numbers and non-numeric JsonElements throw and fall back to 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> dict, string key)
        {
            try
            {
                if (dict.TryGetValue(key, out var val))
                {
                    // A JsonElement number with a fraction or beyond int range makes GetInt32
                    // throw. So 1.5 here gives 0, not a rounded value.
                    if (val is JsonElement element && element.ValueKind == JsonValueKind.Number)
                        return element.GetInt32();
                    return Convert.ToInt32(val);
                }
            }
            catch { }
            return 0;
        }

        private static double GetDouble(Dictionary<string, object> dict, string key)
        {
            try
            {
                if (dict.TryGetValue(key, out var val))
                {
                    double result = (val is JsonElement element && element.ValueKind == JsonValueKind.Number) ? element.GetDouble() : Convert.ToDouble(val);
                    // Replace NaN and Infinity with 0 in JSON settings
                    if (double.IsInfinity(result) || double.IsNaN(result))
                    {
                        return 0;
                    }
                    return result;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Reads a list of strings from either a JSON array or a List&lt;object&gt;. Each item
        /// becomes its ToString text and null items become empty strings. Any other value shape,
        /// including a single string, yields an empty list rather than a one-item list.
        /// </summary>
        private static List<string> GetList(Dictionary<string, object> dict, string key)
        {
            try
            {
                if (dict.TryGetValue(key, out var val))
                {
                    if (val is JsonElement element && element.ValueKind == JsonValueKind.Array)
                        return element.EnumerateArray().Select(e => e.ToString()).ToList();
                    if (val is List<object> list)
                        return list.Select(o => o?.ToString() ?? string.Empty).ToList();
                }
            }
            catch { }
            return new List<string>();
        }

        /// <summary>
        /// Reads a flag. It accepts JSON true and false, numbers (nonzero is true), bool and int
        /// values, then uses Convert.ToBoolean for the rest. So the text "True" or "false"
        /// converts, but "1" or "yes" throws and gives false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key)
        {
            try
            {
                if (dict.TryGetValue(key, out var val))
                {
                    if (val is JsonElement element)
                    {
                        if (element.ValueKind == JsonValueKind.True) return true;
                        if (element.ValueKind == JsonValueKind.False) return false;
                        // GetInt32 throws on 0.5 or on a value beyond int range, so such numbers
                        // read as false through the catch.
                        if (element.ValueKind == JsonValueKind.Number) return element.GetInt32() != 0;
                    }
                    if (val is bool b) return b;
                    if (val is int i) return i != 0;
                    // A JsonElement of string kind falls through to here. JsonElement is not
                    // IConvertible, so Convert.ToBoolean throws and the result is false even for a
                    // JSON "true" string.
                    return Convert.ToBoolean(val);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Flattens a one-level map into string values. For a JSON object, repeated property names
        /// are assigned in order and the last one wins, so {"a":1,"a":2} gives a=2. Values that are
        /// themselves objects or arrays come back as text: raw JSON for a JsonElement, ToString
        /// output for CLR objects.
        /// </summary>
        private static Dictionary<string, string> GetDictionary(Dictionary<string, object> dict, string key)
        {
            try
            {
                if (dict.TryGetValue(key, out var val))
                {
                    if (val is Dictionary<string, object> d)
                        return d.ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToString() ?? string.Empty);
                    if (val is JsonElement element && element.ValueKind == JsonValueKind.Object)
                    {
                        var res = new Dictionary<string, string>();
                        foreach (var prop in element.EnumerateObject())
                        {
                            res[prop.Name] = prop.Value.ToString();
                        }
                        return res;
                    }
                }
            }
            catch { }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Reads an array of maps. Items that are not maps are skipped rather than failing the
        /// whole list, so [{"a":1}, "x", {"b":2}] gives two dictionaries. Inner values become
        /// strings as in GetDictionary.
        /// </summary>
        private static List<Dictionary<string, string>> GetListOfDictionaries(Dictionary<string, object> dict, string key)
        {
            try
            {
                if (dict.TryGetValue(key, out var val))
                {
                    if (val is List<object> list)
                    {
                        return list.OfType<Dictionary<string, object>>()
                            .Select(d => d.ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToString() ?? string.Empty))
                            .ToList();
                    }
                    if (val is JsonElement element && element.ValueKind == JsonValueKind.Array)
                    {
                        var res = new List<Dictionary<string, string>>();
                        foreach (var item in element.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.Object)
                            {
                                var d = new Dictionary<string, string>();
                                foreach (var prop in item.EnumerateObject())
                                    d[prop.Name] = prop.Value.ToString();
                                res.Add(d);
                            }
                        }
                        return res;
                    }
                }
            }
            catch { }
            return new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// Reads a two-level map, as used for Themes. The two input shapes differ on entries whose
        /// value is not a map. The CLR path keeps the outer key with an empty inner dictionary,
        /// while the JSON path drops that key entirely. So {"dark":{...},"x":1} yields two entries
        /// from a parsed dictionary but one from a JsonElement.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> GetNestedDictionary(Dictionary<string, object> dict, string key)
        {
            try
            {
                if (dict.TryGetValue(key, out var val))
                {
                    if (val is Dictionary<string, object> d)
                        return d.ToDictionary(kvp => kvp.Key, kvp => kvp.Value is Dictionary<string, object> inner
                            ? inner.ToDictionary(i => i.Key, i => i.Value?.ToString() ?? string.Empty)
                            : new Dictionary<string, string>());
                    if (val is JsonElement element && element.ValueKind == JsonValueKind.Object)
                    {
                        var result = new Dictionary<string, Dictionary<string, string>>();
                        foreach (var prop in element.EnumerateObject())
                        {
                            if (prop.Value.ValueKind == JsonValueKind.Object)
                            {
                                var inner = new Dictionary<string, string>();
                                foreach (var p in prop.Value.EnumerateObject())
                                    inner[p.Name] = p.Value.ToString();
                                result[prop.Name] = inner;
                            }
                        }
                        return result;
                    }
                }
            }
            catch { }
            return new Dictionary<string, Dictionary<string, string>>();
        }
    }
}
