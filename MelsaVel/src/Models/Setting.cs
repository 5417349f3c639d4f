/*
 * Holds the application's user preferences as public fields and persists them to a property-list
 * file named Setting.plist under Constants.HomePath. Load reads that file into the Raw dictionary
 * and copies the known keys into typed fields, clamping a few values and filling in defaults. If
 * anything throws while reading, it logs the error and falls back to empty lists and themes. The
 * Get helpers add a second layer of fallbacks when callers read fonts, theme colors or row limits.
 * Save copies every field back into Raw, keeping any other keys already in it, then writes Raw out
 * as XML, so Load (normally through Default) should run before the theme methods and before Save.
 */
using PlistCS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Libraries;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// Plain mutable settings holder with no locking; every field is public, so any caller can
    /// change a value and the change reaches disk only when Save is called.
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// The dictionary last read from or written to the plist file. Save updates it in place
        /// rather than rebuilding it, so keys in the file that this class does not map are carried
        /// through to the next write. After Load it is never null, because both the normal path and
        /// the failure path assign it.
        /// </summary>
        internal Dictionary<string, object> Raw;
        /// <summary>
        /// Built once per process from Constants.HomePath; both Load and Save use this one path, so
        /// changing it moves reads and writes together.
        /// </summary>
        static readonly string settingPath = Constants.HomePath + "\\Setting.plist";
        /// <summary>
        /// Window geometry fields are read from the file only when their key exists, so a missing
        /// key leaves them at 0. A 0 width or height makes the matching Restoreable check fail
        /// whenever its minimum size is above zero.
        /// </summary>
        public double WelcomeTop;
        public double WelcomeLeft;
        public double WelcomeWidth;
        public double WelcomeHeight;
        /// <summary>
        /// State values are stored and read back as raw ints; this class never interprets them.
        /// </summary>
        public int WelcomeState;
        public double WorkspaceTop;
        public double WorkspaceLeft;
        public double WorkspaceWidth;
        public double WorkspaceHeight;
        public int WorkspaceState;
        public double PluginManagerTop;
        public double PluginManagerLeft;
        public double WebViewTop;
        public double WebViewLeft;
        public double WebViewWidth;
        public double WebViewHeight;
        public int WebViewState;
        /// <summary>
        /// Sidebar widths have no default on the normal load path, but the failure path in Load
        /// sets both to 200.
        /// </summary>
        public int LeftSidebarWidth;
        public int RightSidebarWidth;
        public int ConsoleBottomBarHeight;
        /// <summary>
        /// The Is, Enable and Disable flags are kept as ints rather than bools because they are
        /// unboxed directly from the plist values and written back the same way.
        /// </summary>
        public int IsHideLeftSideBar;
        public int IsHideRightSideBar;
        public int IsHideBottomBar;
        public double QueryEditorPanePosition;
        public string DataFontFamily;
        public string DataFontStyle;
        public string DataFontWeight;
        /// <summary>
        /// Load raises any stored value below 12 to 12, and defaults to 12 when the key is missing
        /// or not a double.
        /// </summary>
        public double DataFontSize;
        public int IsCountRowExactly;
        /// <summary>
        /// Load fills in 500000 when the key is absent; GetMaxRowCountExactly applies the same
        /// fallback again for a stored value of 0 or less.
        /// </summary>
        public int MaxRowCountExactly;
        public string EditorFontFamily;
        public string EditorFontStyle;
        public string EditorFontWeight;
        public double EditorFontSize;
        /// <summary>
        /// Load clamps this to at least 1.0, and GetEditorLineHeight enforces the same floor if the
        /// field is changed later.
        /// </summary>
        public double EditorLineHeight;
        public string LeftSidebarFontFamily;
        public string LeftSidebarFontStyle;
        public string LeftSidebarFontWeight;
        /// <summary>
        /// Unlike the data and editor sizes, Load stores this without clamping; only
        /// GetLeftSideBarFontSize raises it to 12.
        /// </summary>
        public double LeftSidebarFontSize;
        public int DisableAutoUppercaseKeyword;
        public int DisableRestoreRecentQueries;
        public int EnableAutoPrefixSchema;
        public int DefaultExecuteMode;
        public int FavoriteSortKey;
        /// <summary>
        /// Persisted under the key "DisableAuttoSuggestion" in both Load and Save, so the key
        /// string and the field name differ; the two must stay in step for stored values to
        /// round-trip.
        /// </summary>
        public int DisableAutoSuggestion;
        public int DisableSplitQueryResult;
        /// <summary>
        /// The list held here is the same object stored in Raw after a normal load, so edits to it
        /// are visible in Raw before Save runs.
        /// </summary>
        public List<object> RecentMatchedKeywords { get; set; }
        public int EnableQueryParams;
        public int QueryParamsRegex;
        public int ShowInvisibleCharacters;
        public int DisableAutocompleteForTable;
        public int DisableAutocompleteForKeyword;
        public int DisableHighlightCurrentQuery;
        public int DoubleClickToInsertFavorite;
        public int DisableAutoSaveFavorites;
        /// <summary>
        /// Stored as free-form strings; GetDefaultAdvancedFilterOperator supplies "Contains" when
        /// the operator is blank.
        /// </summary>
        public string DefaultAvancedFilterOperator;
        public string DefaultAvancedFilterColumn;
        public string DefaultAvancedFilterState;
        /// <summary>
        /// Defaults to "dark" when missing or blank. GetThemeColorFor and SaveThemeColor key their
        /// lookups on TPTheme.Current rather than on this field.
        /// </summary>
        public string ThemeName;
        /// <summary>
        /// Maps a theme name to a nested dictionary of ColorKeys names and hex color strings. These
        /// are user overrides: any color not listed here comes from the application resources.
        /// </summary>
        public Dictionary<string, object> Themes;
        public int ExportTableCSVNotConvertNullToEmpty;
        public int ExportTableCSVReplaceLineBreakWithSpace;
        public int ExportTableCSVNotIncludeFieldName;
        public string ExportTableCSVSwap;
        public string ExportTableCSVTerminate;
        public string ExportTableCSVDecimal;
        public int ExportTableCSVLineBreak;
        public int ExportTableSQLDropIfExist;
        public int ExportTableSQLNotIncludeStructure;
        public int ExportTableSQLNotIncludeContent;
        public int ExportTableSQLCompressGzip;
        /// <summary>
        /// These four lists are shared by reference with Raw when loaded normally, and Load
        /// replaces any missing or wrongly typed entry with an empty list, so they are non-null
        /// after Load.
        /// </summary>
        public List<object> Favorites;
        public List<object> RecentOpenedFavoriteGroups;
        public List<object> Variables;
        public List<object> BackupFileNamePatterns;
        public string SharedConnectionPath;
        public string SharedQueryPath;
        public string SharedTempPath;
        /// <summary>
        /// Set to 0 when the key is missing or not stored as a double.
        /// </summary>
        public double JsonPanedWidth;
        public double ForeignKeyPaneHeight;
        public int DefaultSafeMode;
        public int DefaultAdvancedSafeMode;
        /// <summary>
        /// Persisted under the key "TabbedModeEnabled", not under the field name.
        /// </summary>
        public int WorkspaceTabMode;
        public int IsDisableLicenseExpirationPopup;
        public int IsEnableRowNumbersInItemViews;
        public int IsDisableRowNumbersInQueryResults;

        /// <summary>
        /// Factory that builds an instance and loads it immediately. Load catches its own
        /// exceptions, so this returns a usable object even when the file is missing or unreadable.
        /// </summary>
        public static Setting Default()
        {
            Setting setting = new Setting();
            setting.Load();
            return setting;
        }

        /// <summary>
        /// Checks whether the saved welcome window bounds can be reused: at least 600 by 400 and
        /// fully inside the working area of the screen containing its top-left corner.
        /// </summary>
        public bool WelcomeRestoreable()
        {
            return CheckWindowRestorable(
                left: WelcomeLeft,
                top: WelcomeTop,
                width: WelcomeWidth,
                height: WelcomeHeight,
                minWidth: 600,
                minHeight: 400);
        }

        /// <summary>
        /// Same test as the welcome window but with a larger 900 by 600 minimum; a workspace saved
        /// smaller than that is treated as not restorable.
        /// </summary>
        public bool WorkspaceRestoreable()
        {
            return CheckWindowRestorable(
                left: WorkspaceLeft,
                top: WorkspaceTop,
                width: WorkspaceWidth,
                height: WorkspaceHeight,
                minWidth: 900,
                minHeight: 600);
        }

        /// <summary>
        /// Zero minimums mean only the on-screen test matters here, so even a 0 by 0 window at a
        /// point inside the working area passes.
        /// </summary>
        public bool WebViewRestorable()
        {
            return CheckWindowRestorable(
                left: WebViewLeft,
                top: WebViewTop,
                width: WebViewWidth,
                height: WebViewHeight,
                minWidth: 0,
                minHeight: 0);
        }

        /// <summary>
        /// Shared bounds test behind the three Restoreable methods. The screen is chosen by the
        /// window's top-left point alone, and the whole rectangle must then fit inside that
        /// screen's working area.
        /// </summary>
        private bool CheckWindowRestorable(double left, double top, double width, double height, double minWidth, double minHeight)
        {
            // Picking the screen from the top-left corner means a window straddling two monitors
            // is judged only against the monitor holding that corner, and fails if its right or
            // bottom edge crosses into the other one.
            Rect workingArea = ScreenUtils.WorkingAreaAt(new Point(left, top));
            // Example: with a working area of 0,0,1920,1040, a window at left 100, top 50, width
            // 1000 and height 700 ends at 1100 and 750, inside both limits, so it passes; with
            // width 800 against a 900 minimum it fails.
            return width >= minWidth && height >= minHeight
                                     && left >= workingArea.Left && top >= workingArea.Top
                                     && left + width <= workingArea.Left + workingArea.Width && top + height <= workingArea.Top + workingArea.Height;
        }

        /// <summary>
        /// Falls back to "Segoe UI" for both null and empty strings, whereas the style and weight
        /// getters below treat an empty string as a real value.
        /// </summary>
        public string GetDataFontFamily()
        {
            if (DataFontFamily != null && DataFontFamily != "")
            {
                return DataFontFamily;
            }
            return "Segoe UI";
        }

        /// <summary>
        /// Returns an empty string instead of null so callers can pass it on without a null check;
        /// an empty value means no explicit style was stored.
        /// </summary>
        public string GetDataFontStyle()
        {
            if (DataFontStyle != null)
            {
                return DataFontStyle;
            }
            return "";
        }

        public string GetDataFontWeight()
        {
            if (DataFontWeight != null)
            {
                return DataFontWeight;
            }
            return "";
        }


        /// <summary>
        /// A stored size of 10 is returned as is, while 9 or less gives 12. Load already raises
        /// small values to 12, so this threshold only matters when the field is changed after
        /// loading.
        /// </summary>
        public float GetDataFontSize()
        {
            if (DataFontSize > 9)
            {
                return (float)DataFontSize;
            }
            return 12;
        }

        /// <summary>
        /// Falls back to "Consolas" when the editor family is null or empty.
        /// </summary>
        public string GetEditorFontFamily()
        {
            if (EditorFontFamily != null && EditorFontFamily != "")
            {
                return EditorFontFamily;
            }
            return "Consolas";
        }

        public string GetEditorFontStyle()
        {
            if (EditorFontStyle != null)
            {
                return EditorFontStyle;
            }
            return "";
        }

        public string GetEditorFontWeight()
        {
            if (EditorFontWeight != null)
            {
                return EditorFontWeight;
            }
            return "";
        }

        /// <summary>
        /// Same rule as the data font: values above 9 pass through as floats and anything else
        /// becomes 12.
        /// </summary>
        public float GetEditorFontSize()
        {
            if (EditorFontSize > 9)
            {
                return (float)EditorFontSize;
            }
            return 12;
        }

        /// <summary>
        /// Example: a line height of 0.8 returns 1.0, while 1.5 is returned unchanged.
        /// </summary>
        public double GetEditorLineHeight()
        {
            if (EditorLineHeight >= 1)
            {
                return EditorLineHeight;
            }
            return 1.0;
        }

        /// <summary>
        /// Treats null and empty the same and falls back to "Segoe UI".
        /// </summary>
        public string GetLeftSideBarFontFamily()
        {
            if (!string.IsNullOrEmpty(LeftSidebarFontFamily))
            {
                return LeftSidebarFontFamily;
            }
            return "Segoe UI";
        }

        /// <summary>
        /// Unlike the data and editor getters, the left sidebar style and weight fall back to
        /// "Normal" rather than an empty string.
        /// </summary>
        public string GetLeftSideBarFontStyle()
        {
            if (LeftSidebarFontStyle != null)
            {
                return LeftSidebarFontStyle;
            }
            return "Normal";
        }

        public string GetLeftSideBarFontWeight()
        {
            if (LeftSidebarFontWeight != null)
            {
                return LeftSidebarFontWeight;
            }
            return "Normal";
        }

        /// <summary>
        /// This getter is the only place the left sidebar size is given a floor. Example: a stored
        /// 10 returns 12 and 14 returns 14.
        /// </summary>
        public double GetLeftSideBarFontSize()
        {
            if (LeftSidebarFontSize >= 12)
            {
                return LeftSidebarFontSize;
            }
            return 12;
        }

        /// <summary>
        /// Resolves a color in two steps: first a user override stored as a hex string under the
        /// current theme's name in Themes, and failing that the application resource named after
        /// the key. It reads Themes without a null check, so it relies on Load having run.
        /// </summary>
        public SolidColorBrush GetThemeColorFor(ColorKeys key)
        {
            string name = key.ToString();

            // Get color from Themes dictionary first
            string themeName = TPTheme.GetName(TPTheme.Current);
            // Starting from an empty dictionary when the theme is missing, or when its entry is
            // not a dictionary, lets the key lookup below run without separate null checks.
            Dictionary<string, object> theme;
            if (Themes.ContainsKey(themeName))
            {
                theme = Themes[themeName] as Dictionary<string, object>;
                if (theme == null)
                {
                    theme = new Dictionary<string, object>();
                }
            }
            else
            {
                theme = new Dictionary<string, object>();
            }

            // The enum member's name is used as the key. Renaming a ColorKeys member therefore
            // orphans overrides saved under the old name and also changes the resource name used
            // in the fallback.
            if (theme.Keys.Contains(name))
            {
                string colorHex = theme[name] as string;
                // A blank or non-string override is ignored and falls through to the resource
                // lookup, rather than producing a color.
                if (colorHex != null && !string.IsNullOrWhiteSpace(colorHex))
                {
                    return ColorUtils.GetColor(colorHex);
                }
            }

            // Otherwise use default color from theme file
            string colorResource = string.Format("{0}ColorBrush", name);

            // Example: for a key named Background with no override, the resource
            // "BackgroundColorBrush" is requested.
            return ColorUtils.GetResource(colorResource);
        }

        /// <summary>
        /// Produces the same hex form that SaveThemeColor stores, since both call ToHexString with
        /// false as the second argument.
        /// </summary>
        public string GetThemeHexStringFor(ColorKeys key)
        {
            return ColorUtils.ToHexString(GetThemeColorFor(key), false);
        }

        /// <summary>
        /// Treats 0 and negative values as unset and returns 500000 for them.
        /// </summary>
        public int GetMaxRowCountExactly()
        {
            if (MaxRowCountExactly > 0)
            {
                return MaxRowCountExactly;
            }
            return 500000;
        }

        /// <summary>
        /// Records a color override for the current theme in memory only. Nothing is written until
        /// Save runs, and GetThemeColorFor sees the new value immediately because it reads the same
        /// Themes dictionary.
        /// </summary>
        public void SaveThemeColor(SolidColorBrush color, ColorKeys key)
        {
            string name = key.ToString();

            string themeName = TPTheme.GetName(TPTheme.Current);
            // Creating the per-theme dictionary on first use means the cast below always finds an
            // entry for this theme.
            if (!Themes.ContainsKey(themeName))
            {
                Themes.Add(themeName, new Dictionary<string, object>());
            }
            // A direct cast rather than as, so an existing entry for this theme that is not a
            // string-to-object dictionary throws here instead of being replaced.
            Dictionary<string, object> theme = (Dictionary<string, object>)Themes[themeName];

            // Overwrites an existing override or adds a new one; either way the key ends up
            // holding exactly one hex string.
            if (theme.ContainsKey(name))
            {
                theme[name] = ColorUtils.ToHexString(color, false);
            }
            else
            {
                theme.Add(name, ColorUtils.ToHexString(color, false));
            }
        }

        /// <summary>
        /// Whitespace-only values count as unset, so "Contains" is returned for null, empty or
        /// blank text.
        /// </summary>
        public string GetDefaultAdvancedFilterOperator()
        {
            if (!string.IsNullOrWhiteSpace(DefaultAvancedFilterOperator))
            {
                return DefaultAvancedFilterOperator;
            }
            return "Contains";
        }

        /// <summary>
        /// Returns the stored list only when the dictionary exists and the value is a List of
        /// objects; a missing key, a null dictionary or any other type yields a new empty list, so
        /// callers never get null.
        /// </summary>
        private static List<object> ListFrom(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict != null && dict.TryGetValue(key, out value) && value is List<object>)
            {
                return (List<object>)value;
            }
            return new List<object>();
        }

        /// <summary>
        /// Reads the plist and copies values into fields in a fixed order inside one try block. A
        /// wrongly typed value at an unguarded cast throws, and every assignment after it is
        /// skipped. Fields assigned earlier keep their loaded values, and the catch block then
        /// rebuilds Raw and repairs only the lists, Themes and the sidebar widths.
        /// </summary>
        public void Load()
        {
            try
            {
                // A missing or unparsable file, or a root that is not a dictionary, throws here or
                // at the next line and sends control straight to the catch block with Raw
                // unchanged from before the call.
                Raw = (Dictionary<string, object>)PlistCS.Plist.readPlist(settingPath);
                // For list-valued keys, as plus a null check turns a wrongly typed value into an
                // empty list instead of an exception.
                if (Raw.ContainsKey("RecentMatchedKeywords"))
                {
                    var array = Raw["RecentMatchedKeywords"] as List<object>;
                    if (array != null)
                    {
                        RecentMatchedKeywords = array;
                    }
                    else
                    {
                        RecentMatchedKeywords = new List<object>();
                    }
                }
                else
                {
                    RecentMatchedKeywords = new List<object>();
                }

                // Both a missing key and a blank or non-string value give "dark".
                if (Raw.ContainsKey("ThemeName"))
                {
                    var themeName = Raw["ThemeName"] as string;
                    if (themeName != null && !string.IsNullOrWhiteSpace(themeName))
                    {
                        ThemeName = themeName;
                    }
                    else
                    {
                        ThemeName = "dark";
                    }
                }
                else
                {
                    ThemeName = "dark";
                }

                // The is double guard means an integer-typed value falls back to 12 rather than
                // throwing. Example: a stored 10.0 becomes 12, and 14.0 stays 14.
                if (Raw.ContainsKey("DataFontSize") && Raw["DataFontSize"] is double)
                {
                    DataFontSize = (double)Raw["DataFontSize"];
                    if (DataFontSize < 12)
                    {
                        DataFontSize = 12;
                    }
                }
                else
                {
                    DataFontSize = 12;
                }

                if (Raw.ContainsKey("EditorFontSize") && Raw["EditorFontSize"] is double)
                {
                    EditorFontSize = (double)Raw["EditorFontSize"];
                    if (EditorFontSize < 12)
                    {
                        EditorFontSize = 12;
                    }
                }
                else
                {
                    EditorFontSize = 12;
                }

                // Example: a stored 0.5 becomes 1.0; a missing key also gives 1.0.
                if (Raw.ContainsKey("EditorLineHeight") && Raw["EditorLineHeight"] is double)
                {
                    EditorLineHeight = (double)Raw["EditorLineHeight"];
                    if (EditorLineHeight < 1)
                    {
                        EditorLineHeight = 1.0;
                    }
                }
                else
                {
                    EditorLineHeight = 1.0;
                }

                // No else branch, so a missing key leaves the field at its previous value, which
                // is 0 on a new instance.
                if (Raw.ContainsKey("IsCountRowExactly"))
                {
                    IsCountRowExactly = (int)Raw["IsCountRowExactly"];
                }

                // This cast is unguarded: a value of any type other than a boxed int throws and
                // ends the normal load path.
                if (Raw.ContainsKey("MaxRowCountExactly"))
                {
                    MaxRowCountExactly = (int)Raw["MaxRowCountExactly"];
                }
                else
                {
                    MaxRowCountExactly = 500000;
                }

                // From here the unboxing casts have no type guard. Each value must already be a
                // boxed double or int, matching the field's type, or the cast throws and the
                // remaining keys are not read.
                if (Raw.ContainsKey("WelcomeTop"))
                {
                    WelcomeTop = (double)Raw["WelcomeTop"];
                }

                if (Raw.ContainsKey("WelcomeLeft"))
                {
                    WelcomeLeft = (double)Raw["WelcomeLeft"];
                }

                if (Raw.ContainsKey("WelcomeWidth"))
                {
                    WelcomeWidth = (double)Raw["WelcomeWidth"];
                }

                if (Raw.ContainsKey("WelcomeHeight"))
                {
                    WelcomeHeight = (double)Raw["WelcomeHeight"];
                }

                if (Raw.ContainsKey("WelcomeState"))
                {
                    WelcomeState = (int)Raw["WelcomeState"];
                }

                if (Raw.ContainsKey("WorkspaceTop"))
                {
                    WorkspaceTop = (double)Raw["WorkspaceTop"];
                }

                if (Raw.ContainsKey("WorkspaceLeft"))
                {
                    WorkspaceLeft = (double)Raw["WorkspaceLeft"];
                }

                if (Raw.ContainsKey("WorkspaceWidth"))
                {
                    WorkspaceWidth = (double)Raw["WorkspaceWidth"];
                }

                if (Raw.ContainsKey("WorkspaceHeight"))
                {
                    WorkspaceHeight = (double)Raw["WorkspaceHeight"];
                }

                if (Raw.ContainsKey("WorkspaceState"))
                {
                    WorkspaceState = (int)Raw["WorkspaceState"];
                }

                if (Raw.ContainsKey("PluginManagerTop"))
                {
                    PluginManagerTop = (double)Raw["PluginManagerTop"];
                }

                if (Raw.ContainsKey("PluginManagerLeft"))
                {
                    PluginManagerLeft = (double)Raw["PluginManagerLeft"];
                }

                if (Raw.ContainsKey("WebViewTop"))
                {
                    WebViewTop = (double)Raw["WebViewTop"];
                }

                if (Raw.ContainsKey("WebViewLeft"))
                {
                    WebViewLeft = (double)Raw["WebViewLeft"];
                }

                if (Raw.ContainsKey("WebViewWidth"))
                {
                    WebViewWidth = (double)Raw["WebViewWidth"];
                }

                if (Raw.ContainsKey("WebViewHeight"))
                {
                    WebViewHeight = (double)Raw["WebViewHeight"];
                }

                if (Raw.ContainsKey("WebViewState"))
                {
                    WebViewState = (int)Raw["WebViewState"];
                }

                // Width values must be stored as ints here, even though the window geometry above
                // uses doubles.
                if (Raw.ContainsKey("LeftSidebarWidth"))
                {
                    LeftSidebarWidth = (int)Raw["LeftSidebarWidth"];
                }

                if (Raw.ContainsKey("RightSidebarWidth"))
                {
                    RightSidebarWidth = (int)Raw["RightSidebarWidth"];
                }

                if (Raw.ContainsKey("IsHideLeftSideBar"))
                {
                    IsHideLeftSideBar = (int)Raw["IsHideLeftSideBar"];
                }

                if (Raw.ContainsKey("IsHideRightSideBar"))
                {
                    IsHideRightSideBar = (int)Raw["IsHideRightSideBar"];
                }

                if (Raw.ContainsKey("IsHideBottomBar"))
                {
                    IsHideBottomBar = (int)Raw["IsHideBottomBar"];
                }

                if (Raw.ContainsKey("QueryEditorPanePosition"))
                {
                    QueryEditorPanePosition = (double)Raw["QueryEditorPanePosition"];
                }

                if (Raw.ContainsKey("ConsoleBottomBarHeight"))
                {
                    ConsoleBottomBarHeight = (int)Raw["ConsoleBottomBarHeight"];
                }

                // String casts accept a null value, but a non-string value throws.
                if (Raw.ContainsKey("EditorFontFamily"))
                {
                    EditorFontFamily = (string)Raw["EditorFontFamily"];
                }

                if (Raw.ContainsKey("EditorFontStyle"))
                {
                    EditorFontStyle = (string)Raw["EditorFontStyle"];
                }

                if (Raw.ContainsKey("EditorFontWeight"))
                {
                    EditorFontWeight = (string)Raw["EditorFontWeight"];
                }

                if (Raw.ContainsKey("DisableAutoUppercaseKeyword"))
                {
                    DisableAutoUppercaseKeyword = (int)Raw["DisableAutoUppercaseKeyword"];
                }

                if (Raw.ContainsKey("DisableRestoreRecentQueries"))
                {
                    DisableRestoreRecentQueries = (int)Raw["DisableRestoreRecentQueries"];
                }

                if (Raw.ContainsKey("EnableAutoPrefixSchema"))
                {
                    EnableAutoPrefixSchema = (int)Raw["EnableAutoPrefixSchema"];
                }

                if (Raw.ContainsKey("DefaultExecuteMode"))
                {
                    DefaultExecuteMode = (int)Raw["DefaultExecuteMode"];
                }

                if (Raw.ContainsKey("FavoriteSortKey"))
                {
                    FavoriteSortKey = (int)Raw["FavoriteSortKey"];
                }

                // The misspelled key is the one Save writes, so the value round-trips; only a file
                // written with a differently spelled key would be ignored.
                if (Raw.ContainsKey("DisableAuttoSuggestion"))
                {
                    DisableAutoSuggestion = (int)Raw["DisableAuttoSuggestion"];
                }

                if (Raw.ContainsKey("DisableSplitQueryResult"))
                {
                    DisableSplitQueryResult = (int)Raw["DisableSplitQueryResult"];
                }

                if (Raw.ContainsKey("EnableQueryParams"))
                {
                    EnableQueryParams = (int)Raw["EnableQueryParams"];
                }

                if (Raw.ContainsKey("QueryParamsRegex"))
                {
                    QueryParamsRegex = (int)Raw["QueryParamsRegex"];
                }

                if (Raw.ContainsKey("ShowInvisibleCharacters"))
                {
                    ShowInvisibleCharacters = (int)Raw["ShowInvisibleCharacters"];
                }

                if (Raw.ContainsKey("LeftSidebarFontFamily"))
                {
                    LeftSidebarFontFamily = (string)Raw["LeftSidebarFontFamily"];
                }

                if (Raw.ContainsKey("LeftSidebarFontStyle"))
                {
                    LeftSidebarFontStyle = (string)Raw["LeftSidebarFontStyle"];
                }

                if (Raw.ContainsKey("LeftSidebarFontWeight"))
                {
                    LeftSidebarFontWeight = (string)Raw["LeftSidebarFontWeight"];
                }

                // Stored without a floor; a small value stays in the field and is written back
                // unchanged by Save.
                if (Raw.ContainsKey("LeftSidebarFontSize"))
                {
                    LeftSidebarFontSize = (double)Raw["LeftSidebarFontSize"];
                }

                if (Raw.ContainsKey("DisableAutocompleteForTable"))
                {
                    DisableAutocompleteForTable = (int)Raw["DisableAutocompleteForTable"];
                }

                if (Raw.ContainsKey("DisableAutocompleteForKeyword"))
                {
                    DisableAutocompleteForKeyword = (int)Raw["DisableAutocompleteForKeyword"];
                }

                if (Raw.ContainsKey("DisableHighlightCurrentQuery"))
                {
                    DisableHighlightCurrentQuery = (int)Raw["DisableHighlightCurrentQuery"];
                }

                if (Raw.ContainsKey("DoubleClickToInsertFavorite"))
                {
                    DoubleClickToInsertFavorite = (int)Raw["DoubleClickToInsertFavorite"];
                }

                if (Raw.ContainsKey("DisableAutoSaveFavorites"))
                {
                    DisableAutoSaveFavorites = (int)Raw["DisableAutoSaveFavorites"];
                }

                if (Raw.ContainsKey("DataFontFamily"))
                {
                    DataFontFamily = (string)Raw["DataFontFamily"];
                }

                if (Raw.ContainsKey("DataFontWeight"))
                {
                    DataFontWeight = (string)Raw["DataFontWeight"];
                }

                if (Raw.ContainsKey("DataFontStyle"))
                {
                    DataFontStyle = (string)Raw["DataFontStyle"];
                }

                if (Raw.ContainsKey("DefaultAvancedFilterColumn"))
                {
                    DefaultAvancedFilterColumn = (string)Raw["DefaultAvancedFilterColumn"];
                }

                if (Raw.ContainsKey("DefaultAvancedFilterOperator"))
                {
                    DefaultAvancedFilterOperator = (string)Raw["DefaultAvancedFilterOperator"];
                }

                if (Raw.ContainsKey("DefaultAvancedFilterState"))
                {
                    DefaultAvancedFilterState = (string)Raw["DefaultAvancedFilterState"];
                }

                if (Raw.ContainsKey("ExportTableCSVNotConvertNullToEmpty"))
                {
                    ExportTableCSVNotConvertNullToEmpty = (int)Raw["ExportTableCSVNotConvertNullToEmpty"];
                }

                if (Raw.ContainsKey("ExportTableCSVReplaceLineBreakWithSpace"))
                {
                    ExportTableCSVReplaceLineBreakWithSpace = (int)Raw["ExportTableCSVReplaceLineBreakWithSpace"];
                }

                if (Raw.ContainsKey("ExportTableCSVNotIncludeFieldName"))
                {
                    ExportTableCSVNotIncludeFieldName = (int)Raw["ExportTableCSVNotIncludeFieldName"];
                }

                if (Raw.ContainsKey("ExportTableCSVSwap"))
                {
                    ExportTableCSVSwap = (string)Raw["ExportTableCSVSwap"];
                }

                if (Raw.ContainsKey("ExportTableCSVTerminate"))
                {
                    ExportTableCSVTerminate = (string)Raw["ExportTableCSVTerminate"];
                }

                if (Raw.ContainsKey("ExportTableCSVDecimal"))
                {
                    ExportTableCSVDecimal = (string)Raw["ExportTableCSVDecimal"];
                }

                if (Raw.ContainsKey("ExportTableCSVLineBreak"))
                {
                    ExportTableCSVLineBreak = (int)Raw["ExportTableCSVLineBreak"];
                }

                if (Raw.ContainsKey("ExportTableSQLDropIfExist"))
                {
                    ExportTableSQLDropIfExist = (int)Raw["ExportTableSQLDropIfExist"];
                }

                if (Raw.ContainsKey("ExportTableSQLNotIncludeStructure"))
                {
                    ExportTableSQLNotIncludeStructure = (int)Raw["ExportTableSQLNotIncludeStructure"];
                }

                if (Raw.ContainsKey("ExportTableSQLNotIncludeContent"))
                {
                    ExportTableSQLNotIncludeContent = (int)Raw["ExportTableSQLNotIncludeContent"];
                }

                if (Raw.ContainsKey("ExportTableSQLCompressGzip"))
                {
                    ExportTableSQLCompressGzip = (int)Raw["ExportTableSQLCompressGzip"];
                }

                if (Raw.ContainsKey("SharedConnectionPath"))
                {
                    SharedConnectionPath = (string)Raw["SharedConnectionPath"];
                }

                if (Raw.ContainsKey("SharedQueryPath"))
                {
                    SharedQueryPath = (string)Raw["SharedQueryPath"];
                }

                if (Raw.ContainsKey("SharedTempPath"))
                {
                    SharedTempPath = (string)Raw["SharedTempPath"];
                }

                // The loaded list is kept by reference, so later edits to Favorites also change
                // the list object held in Raw.
                if (Raw.ContainsKey("Favorites"))
                {
                    var array = Raw["Favorites"] as List<object>;
                    if (array != null)
                    {
                        Favorites = array;
                    }
                    else
                    {
                        Favorites = new List<object>();
                    }
                }
                else
                {
                    Favorites = new List<object>();
                }

                if (Raw.ContainsKey("RecentOpenedFavoriteGroups"))
                {
                    var array = Raw["RecentOpenedFavoriteGroups"] as List<object>;
                    if (array != null)
                    {
                        RecentOpenedFavoriteGroups = array;
                    }
                    else
                    {
                        RecentOpenedFavoriteGroups = new List<object>();
                    }
                }
                else
                {
                    RecentOpenedFavoriteGroups = new List<object>();
                }

                if (Raw.ContainsKey("Variables"))
                {
                    var array = Raw["Variables"] as List<object>;
                    if (array != null)
                    {
                        Variables = array;
                    }
                    else
                    {
                        Variables = new List<object>();
                    }
                }
                else
                {
                    Variables = new List<object>();
                }

                if (Raw.ContainsKey("BackupFileNamePatterns"))
                {
                    var array = Raw["BackupFileNamePatterns"] as List<object>;
                    if (array != null)
                    {
                        BackupFileNamePatterns = array;
                    }
                    else
                    {
                        BackupFileNamePatterns = new List<object>();
                    }
                }
                else
                {
                    BackupFileNamePatterns = new List<object>();
                }

                // Guarded with is double, so a wrongly typed value gives 0 instead of throwing.
                if (Raw.ContainsKey("JsonPanedWidth") && Raw["JsonPanedWidth"] is double)
                {
                    JsonPanedWidth = (double)Raw["JsonPanedWidth"];
                }
                else
                {
                    JsonPanedWidth = 0;
                }

                if (Raw.ContainsKey("ForeignKeyPaneHeight") && Raw["ForeignKeyPaneHeight"] is double)
                {
                    ForeignKeyPaneHeight = (double)Raw["ForeignKeyPaneHeight"];
                }
                else
                {
                    ForeignKeyPaneHeight = 0;
                }

                // A non-dictionary value is replaced by an empty dictionary, so Themes is never
                // null after this point.
                if (Raw.ContainsKey("Themes"))
                {
                    var dict = Raw["Themes"] as Dictionary<string, object>;
                    if (dict != null)
                    {
                        Themes = dict;
                    }
                    else
                    {
                        Themes = new Dictionary<string, object>();
                    }
                }
                else
                {
                    Themes = new Dictionary<string, object>();
                }

                // The is int guard skips a wrongly typed value, but with no else branch the field
                // keeps its previous value rather than being reset.
                if (Raw.ContainsKey("DefaultSafeMode") && Raw["DefaultSafeMode"] is int)
                {
                    DefaultSafeMode = (int)Raw["DefaultSafeMode"];
                }

                if (Raw.ContainsKey("DefaultAdvancedSafeMode") && Raw["DefaultAdvancedSafeMode"] is int)
                {
                    DefaultAdvancedSafeMode = (int)Raw["DefaultAdvancedSafeMode"];
                }

                // Reads the key TabbedModeEnabled into WorkspaceTabMode and resets it to 0 when
                // the key is missing or not an int.
                if (Raw.ContainsKey("TabbedModeEnabled") && Raw["TabbedModeEnabled"] is int)
                {
                    WorkspaceTabMode = (int)Raw["TabbedModeEnabled"];
                }
                else
                {
                    WorkspaceTabMode = 0;
                }

                // These last three flags each reset to 0 when their key is missing or not an int,
                // so they are always defined after a normal load.
                if (Raw.ContainsKey("IsDisableLicenseExpirationPopup") && Raw["IsDisableLicenseExpirationPopup"] is int)
                {
                    IsDisableLicenseExpirationPopup = (int)Raw["IsDisableLicenseExpirationPopup"];
                }
                else
                {
                    IsDisableLicenseExpirationPopup = 0;
                }

                if (Raw.ContainsKey("IsEnableRowNumbersInItemViews") && Raw["IsEnableRowNumbersInItemViews"] is int)
                {
                    IsEnableRowNumbersInItemViews = (int)Raw["IsEnableRowNumbersInItemViews"];
                }
                else
                {
                    IsEnableRowNumbersInItemViews = 0;
                }

                if (Raw.ContainsKey("IsDisableRowNumbersInQueryResults") && Raw["IsDisableRowNumbersInQueryResults"] is int)
                {
                    IsDisableRowNumbersInQueryResults = (int)Raw["IsDisableRowNumbersInQueryResults"];
                }
                else
                {
                    IsDisableRowNumbersInQueryResults = 0;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is not.
                AppDelegate.Logger("Parse setting error: " + ex.Message + "\n");
                // If the failure happened after the root dictionary was read, this holds the
                // freshly parsed file, so lists and themes can still be recovered from it. If
                // reading itself failed, it holds whatever Raw held before the call, which is null
                // on a new instance.
                Dictionary<string, object> loaded = Raw;
                // Replacing Raw drops every key from the loaded file that is not listed here. The
                // values seeded here are the fields' values at the moment of failure, and Save's
                // in-place update later overwrites all of them, along with every other known key,
                // from the fields.
                Raw = new Dictionary<string, object>()
                {
                    { "RecentMatchedKeywords", RecentMatchedKeywords },
                    { "Favorites", Favorites },
                    { "BackupFileNamePatterns", BackupFileNamePatterns },
                    { "RecentOpenedFavoriteGroups", RecentOpenedFavoriteGroups },
                    { "Variables", Variables } 
                };
                // Recovers each list from the loaded dictionary when it holds a list, and
                // otherwise starts a new empty one, so the list fields are non-null after a failed
                // load too.
                RecentMatchedKeywords = ListFrom(loaded, "RecentMatchedKeywords");
                Favorites = ListFrom(loaded, "Favorites");
                BackupFileNamePatterns = ListFrom(loaded, "BackupFileNamePatterns");
                RecentOpenedFavoriteGroups = ListFrom(loaded, "RecentOpenedFavoriteGroups");
                Variables = ListFrom(loaded, "Variables");
                object loadedThemes = null;
                // Keeps loaded theme overrides when the file had a valid Themes dictionary, and
                // otherwise starts empty, so the theme color methods still work after a failure.
                Themes = loaded != null && loaded.TryGetValue("Themes", out loadedThemes) && loadedThemes is Dictionary<string, object>
                    ? (Dictionary<string, object>)loadedThemes
                    : new Dictionary<string, object>();

                // Gives both sidebars a width of 200, replacing any value read before the
                // exception.
                LeftSidebarWidth = RightSidebarWidth = 200;
            }
        }

        /// <summary>
        /// Pushes every field into Raw and writes Raw to disk as an XML plist. Any exception from
        /// the write is not caught here and reaches the caller.
        /// </summary>
        public void Save()
        {
            // Raw is null only when Load has never run on this instance; in that case a fresh
            // dictionary is built that holds exactly the known keys.
            if (Raw == null)
            {
                // The key strings here must match those used by Load, including
                // DisableAuttoSuggestion and TabbedModeEnabled, or saved values will not be read
                // back.
                Raw = new Dictionary<string, object>()
                {
                    { "RecentMatchedKeywords", RecentMatchedKeywords },

                    { "WelcomeTop", WelcomeTop },
                    { "WelcomeLeft", WelcomeLeft },
                    { "WelcomeWidth", WelcomeWidth },
                    { "WelcomeHeight", WelcomeHeight},
                    { "WelcomeState", WelcomeState},

                    { "WorkspaceTop", WorkspaceTop },
                    { "WorkspaceLeft", WorkspaceLeft },
                    { "WorkspaceWidth", WorkspaceWidth },
                    { "WorkspaceHeight", WorkspaceHeight },
                    { "WorkspaceState", WorkspaceState },

                    { "PluginManagerTop", PluginManagerTop },
                    { "PluginManagerLeft", PluginManagerLeft },

                    { "WebViewTop", WebViewTop },
                    { "WebViewLeft", WebViewLeft },
                    { "WebViewWidth", WebViewWidth },
                    { "WebViewHeight", WebViewHeight },
                    { "WebViewState", WebViewState },

                    { "DataFontFamily", DataFontFamily },
                    { "DataFontStyle", DataFontStyle },
                    { "DataFontWeight", DataFontWeight },
                    { "DataFontSize", DataFontSize },
                    { "IsCountRowExactly", IsCountRowExactly },
                    { "MaxRowCountExactly", MaxRowCountExactly },

                    { "EditorFontFamily", EditorFontFamily },
                    { "EditorFontStyle", EditorFontStyle },
                    { "EditorFontWeight", EditorFontWeight },
                    { "EditorFontSize", EditorFontSize },
                    { "EditorLineHeight", EditorLineHeight },
                    { "DisableAutoUppercaseKeyword", DisableAutoUppercaseKeyword },
                    { "DisableRestoreRecentQueries", DisableRestoreRecentQueries },
                    { "EnableAutoPrefixSchema", EnableAutoPrefixSchema },
                    { "DefaultExecuteMode", DefaultExecuteMode },
                    { "FavoriteSortKey", FavoriteSortKey },
                    { "DisableAuttoSuggestion", DisableAutoSuggestion },
                    { "DisableSplitQueryResult", DisableSplitQueryResult },
                    { "EnableQueryParams", EnableQueryParams },
                    { "QueryParamsRegex", QueryParamsRegex },
                    { "ShowInvisibleCharacters", ShowInvisibleCharacters },

                    { "LeftSidebarFontFamily", LeftSidebarFontFamily },
                    { "LeftSidebarFontStyle", LeftSidebarFontStyle },
                    { "LeftSidebarFontWeight", LeftSidebarFontWeight },
                    { "LeftSidebarFontSize", LeftSidebarFontSize },
                    { "DisableAutocompleteForTable", DisableAutocompleteForTable },
                    { "DisableAutocompleteForKeyword", DisableAutocompleteForKeyword },
                    { "DisableHighlightCurrentQuery", DisableHighlightCurrentQuery },
                    { "DoubleClickToInsertFavorite", DoubleClickToInsertFavorite },
                    { "DisableAutoSaveFavorites", DisableAutoSaveFavorites },

                    { "ThemeName", ThemeName },

                    { "LeftSidebarWidth", LeftSidebarWidth },
                    { "RightSidebarWidth", RightSidebarWidth },

                    { "IsHideLeftSideBar", IsHideLeftSideBar },
                    { "IsHideRightSideBar", IsHideRightSideBar },
                    { "IsHideBottomBar", IsHideBottomBar },
                    { "ConsoleBottomBarHeight", ConsoleBottomBarHeight },
                    { "QueryEditorPanePosition", QueryEditorPanePosition },

                    { "DefaultAvancedFilterColumn", DefaultAvancedFilterColumn },
                    { "DefaultAvancedFilterOperator", DefaultAvancedFilterOperator },
                    { "DefaultAvancedFilterState", DefaultAvancedFilterState },

                    { "ExportTableCSVNotConvertNullToEmpty", ExportTableCSVNotConvertNullToEmpty },
                    { "ExportTableCSVReplaceLineBreakWithSpace", ExportTableCSVReplaceLineBreakWithSpace },
                    { "ExportTableCSVNotIncludeFieldName", ExportTableCSVNotIncludeFieldName },
                    { "ExportTableCSVSwap", ExportTableCSVSwap },
                    { "ExportTableCSVTerminate", ExportTableCSVTerminate },
                    { "ExportTableCSVDecimal", ExportTableCSVDecimal },
                    { "ExportTableCSVLineBreak", ExportTableCSVLineBreak },
                    { "ExportTableSQLDropIfExist", ExportTableSQLDropIfExist },
                    { "ExportTableSQLNotIncludeStructure", ExportTableSQLNotIncludeStructure },
                    { "ExportTableSQLNotIncludeContent", ExportTableSQLNotIncludeContent },
                    { "ExportTableSQLCompressGzip", ExportTableSQLCompressGzip },

                    { "Favorites", Favorites },
                    { "RecentOpenedFavoriteGroups", RecentOpenedFavoriteGroups },
                    { "Variables", Variables },
                    { "BackupFileNamePatterns", BackupFileNamePatterns },

                    { "SharedConnectionPath", SharedConnectionPath },
                    { "SharedQueryPath", SharedQueryPath },
                    { "SharedTempPath", SharedTempPath },

                    { "ForeignKeyPaneHeight", ForeignKeyPaneHeight },
                    { "JsonPanedWidth", JsonPanedWidth },

                    { "Themes", Themes },

                    { "DefaultSafeMode", DefaultSafeMode },
                    { "DefaultAdvancedSafeMode", DefaultAdvancedSafeMode },
                    { "TabbedModeEnabled", WorkspaceTabMode },
                    { "IsDisableLicenseExpirationPopup", IsDisableLicenseExpirationPopup },
                    { "IsEnableRowNumbersInItemViews", IsEnableRowNumbersInItemViews },
                    { "IsDisableRowNumbersInQueryResults", IsDisableRowNumbersInQueryResults },
                };
            }
            else
            {
                // Assigning by indexer adds missing keys and overwrites existing ones, so keys
                // this class does not know about stay in Raw and are written back unchanged.
                Raw["RecentMatchedKeywords"] = RecentMatchedKeywords;

                Raw["WelcomeTop"] = WelcomeTop;
                Raw["WelcomeLeft"] = WelcomeLeft;
                Raw["WelcomeWidth"] = WelcomeWidth;
                Raw["WelcomeHeight"] = WelcomeHeight;
                Raw["WelcomeState"] = WelcomeState;

                Raw["WorkspaceTop"] = WorkspaceTop;
                Raw["WorkspaceLeft"] = WorkspaceLeft;
                Raw["WorkspaceWidth"] = WorkspaceWidth;
                Raw["WorkspaceHeight"] = WorkspaceHeight;
                Raw["WorkspaceState"] = WorkspaceState;

                Raw["PluginManagerTop"] = PluginManagerTop;
                Raw["PluginManagerLeft"] = PluginManagerLeft;

                Raw["WebViewTop"] = WebViewTop;
                Raw["WebViewLeft"] = WebViewLeft;
                Raw["WebViewWidth"] = WebViewWidth;
                Raw["WebViewHeight"] = WebViewHeight;
                Raw["WebViewState"] = WebViewState;

                Raw["DataFontFamily"] = DataFontFamily;
                Raw["DataFontStyle"] = DataFontStyle;
                Raw["DataFontWeight"] = DataFontWeight;
                Raw["DataFontSize"] = DataFontSize;
                Raw["IsCountRowExactly"] = IsCountRowExactly;
                Raw["MaxRowCountExactly"] = MaxRowCountExactly;

                Raw["EditorFontFamily"] = EditorFontFamily;
                Raw["EditorFontStyle"] = EditorFontStyle;
                Raw["EditorFontWeight"] = EditorFontWeight;
                Raw["EditorFontSize"] = EditorFontSize;
                Raw["EditorLineHeight"] = EditorLineHeight;
                Raw["DisableAutoUppercaseKeyword"] = DisableAutoUppercaseKeyword;
                Raw["DisableRestoreRecentQueries"] = DisableRestoreRecentQueries;
                Raw["EnableAutoPrefixSchema"] = EnableAutoPrefixSchema;
                Raw["DefaultExecuteMode"] = DefaultExecuteMode;
                Raw["FavoriteSortKey"] = FavoriteSortKey;
                // Keeps the same key spelling that Load reads.
                Raw["DisableAuttoSuggestion"] = DisableAutoSuggestion;
                Raw["DisableSplitQueryResult"] = DisableSplitQueryResult;
                Raw["EnableQueryParams"] = EnableQueryParams;
                Raw["QueryParamsRegex"] = QueryParamsRegex;
                Raw["ShowInvisibleCharacters"] = ShowInvisibleCharacters;

                Raw["LeftSidebarFontFamily"] = LeftSidebarFontFamily;
                Raw["LeftSidebarFontStyle"] = LeftSidebarFontStyle;
                Raw["LeftSidebarFontWeight"] = LeftSidebarFontWeight;
                Raw["LeftSidebarFontSize"] = LeftSidebarFontSize;
                Raw["DisableAutocompleteForTable"] = DisableAutocompleteForTable;
                Raw["DisableAutocompleteForKeyword"] = DisableAutocompleteForKeyword;
                Raw["DisableHighlightCurrentQuery"] = DisableHighlightCurrentQuery;
                Raw["DoubleClickToInsertFavorite"] = DoubleClickToInsertFavorite;
                Raw["DisableAutoSaveFavorites"] = DisableAutoSaveFavorites;

                Raw["ThemeName"] = ThemeName;

                Raw["LeftSidebarWidth"] = LeftSidebarWidth;
                Raw["RightSidebarWidth"] = RightSidebarWidth;

                Raw["IsHideLeftSideBar"] = IsHideLeftSideBar;
                Raw["IsHideRightSideBar"] = IsHideRightSideBar;
                Raw["IsHideBottomBar"] = IsHideBottomBar;
                Raw["ConsoleBottomBarHeight"] = ConsoleBottomBarHeight;
                Raw["QueryEditorPanePosition"] = QueryEditorPanePosition;

                Raw["DefaultAvancedFilterColumn"] = DefaultAvancedFilterColumn;
                Raw["DefaultAvancedFilterOperator"] = DefaultAvancedFilterOperator;
                Raw["DefaultAvancedFilterState"] = DefaultAvancedFilterState;

                Raw["ExportTableCSVNotConvertNullToEmpty"] = ExportTableCSVNotConvertNullToEmpty;
                Raw["ExportTableCSVReplaceLineBreakWithSpace"] = ExportTableCSVReplaceLineBreakWithSpace;
                Raw["ExportTableCSVNotIncludeFieldName"] = ExportTableCSVNotIncludeFieldName;
                Raw["ExportTableCSVSwap"] = ExportTableCSVSwap;
                Raw["ExportTableCSVTerminate"] = ExportTableCSVTerminate;
                Raw["ExportTableCSVDecimal"] = ExportTableCSVDecimal;
                Raw["ExportTableCSVLineBreak"] = ExportTableCSVLineBreak;
                Raw["ExportTableSQLDropIfExist"] = ExportTableSQLDropIfExist;
                Raw["ExportTableSQLNotIncludeStructure"] = ExportTableSQLNotIncludeStructure;
                Raw["ExportTableSQLNotIncludeContent"] = ExportTableSQLNotIncludeContent;
                Raw["ExportTableSQLCompressGzip"] = ExportTableSQLCompressGzip;

                // These list fields are often the same objects already held in Raw, and assigning
                // them again simply ensures Raw holds the current references.
                Raw["Favorites"] = Favorites;
                Raw["RecentOpenedFavoriteGroups"] = RecentOpenedFavoriteGroups;
                Raw["Variables"] = Variables;
                Raw["BackupFileNamePatterns"] = BackupFileNamePatterns;

                Raw["SharedConnectionPath"] = SharedConnectionPath;
                Raw["SharedQueryPath"] = SharedQueryPath;
                Raw["SharedTempPath"] = SharedTempPath;

                Raw["ForeignKeyPaneHeight"] = ForeignKeyPaneHeight;
                Raw["JsonPanedWidth"] = JsonPanedWidth;

                Raw["Themes"] = Themes;

                Raw["DefaultSafeMode"] = DefaultSafeMode;
                Raw["DefaultAdvancedSafeMode"] = DefaultAdvancedSafeMode;
                // Written under TabbedModeEnabled so that Load maps it back into WorkspaceTabMode.
                Raw["TabbedModeEnabled"] = WorkspaceTabMode;
                Raw["IsDisableLicenseExpirationPopup"] = IsDisableLicenseExpirationPopup;
                Raw["IsEnableRowNumbersInItemViews"] = IsEnableRowNumbersInItemViews;
                Raw["IsDisableRowNumbersInQueryResults"] = IsDisableRowNumbersInQueryResults;
            }

            // Writes the whole of Raw to the same path Load reads from.
            PlistCS.Plist.writeXml(Raw, settingPath);
        }
    }
}
