/*
 * Handles the theme, language, AI-assistant, editor-indent and font parts of the preferences
 * window, all reading and writing AppDelegate.AppSetting. The theme context-menu handlers take the
 * clicked ThemeRow from the MenuItem's DataContext, change the Themes dictionary or the default
 * light/dark names, and save. When the changed theme is the one driving the UI, they re-apply it
 * through TPTheme.SwitchTheme and reload the query-editor and table-data tabs, then rebuild the
 * theme list with LoadThemes. Every export goes through ThemeForExport, which builds the full
 * effective theme with a resolved base. The setup methods detach their change handlers while they
 * push saved values into controls, then reattach them, so loading a value never writes it back.
 */
using GenerativeAI;
using GenerativeAI.Core;
using GenerativeAI.Exceptions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class PreferencesWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Adds or replaces the imported custom themes, keyed by name, and then repairs any state
        /// the import may have made stale. An empty dictionary returns before anything is saved or
        /// reloaded.
        /// </summary>
        private void InstallImportedThemes(Dictionary<string, Dictionary<string, string>> imported)
        {
            if (imported.Count == 0)
            {
                return;
            }

            // Read before AddOrReplaceCustomThemes so that the check further down compares against
            // the theme that was driving the UI before the import could replace it.
            string activeThemeName = TPTheme.GetThemeName(TPTheme.Current);
            IReadOnlyList<string> installedNames = ThemeCatalog.AddOrReplaceCustomThemes(imported, AppDelegate.AppSetting);

            // If an imported theme replaced the default light theme and its "base" is not "light",
            // the default falls back to "Light" so light mode keeps a light-based theme. The dark
            // check below does the same. If TryGetThemeValue fails, the default is left alone.
            if (installedNames.Contains(AppDelegate.AppSetting.DefaultLightTheme) &&
                ThemeCatalog.TryGetThemeValue(AppDelegate.AppSetting.DefaultLightTheme, AppDelegate.AppSetting, "base", out string? lightBase) &&
                lightBase != "light")
            {
                AppDelegate.AppSetting.DefaultLightTheme = "Light";
            }

            if (installedNames.Contains(AppDelegate.AppSetting.DefaultDarkTheme) &&
                ThemeCatalog.TryGetThemeValue(AppDelegate.AppSetting.DefaultDarkTheme, AppDelegate.AppSetting, "base", out string? darkBase) &&
                darkBase != "dark")
            {
                AppDelegate.AppSetting.DefaultDarkTheme = "Dark";
            }

            // Saved once, after both default checks and before the theme is re-applied.
            AppDelegate.AppSetting.Save();

            // Re-applies only when the active theme itself was overwritten. The base is the new
            // theme's "base" lowercased, so "Dark" becomes "dark". A missing or blank base falls
            // back to whether the current theme is dark.
            if (installedNames.Contains(activeThemeName))
            {
                string tokenBase = ThemeCatalog.TryGetThemeValue(activeThemeName, AppDelegate.AppSetting, "base", out string? resolved)
                    && !string.IsNullOrWhiteSpace(resolved)
                    ? resolved.ToLowerInvariant()
                    : (TPTheme.IsDarkTheme() ? "dark" : "light");
                // Passes the stored selection, which may be "Auto", rather than the resolved
                // activeThemeName.
                TPTheme.SwitchTheme(AppDelegate.AppSetting.ThemeName, tokenBase, false, true);
                LoadQueryEditorTab();
                LoadTableDataTab();
            }

            // Runs on every non-empty import so the list shows the new rows even when the active
            // theme was untouched.
            LoadThemes();
        }

        /// <summary>
        /// Writes the clicked theme as a JSON array holding one dictionary, the same list shape
        /// that ExportAllThemes writes. Cancelling the dialog writes nothing.
        /// </summary>
        private void ExportThisTheme(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is ThemeRow row)
            {
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Filter = "MelsaVel theme (*.melsaveltheme)|*.melsaveltheme|All Files (*.*)|*.*",
                    DefaultExt = "melsaveltheme",
                    FileName = "Untitled",
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                Dictionary<string, string> theme = ThemeForExport(row);
                string json = JsonConvert.SerializeObject(new List<Dictionary<string, string>> { theme }, Formatting.Indented);
                byte[] sqldata = Encoding.UTF8.GetBytes(json);
                SystemService.SafeWriteFile(sqldata, dialog.FileName);
            }
        }

        /// <summary>
        /// Writes one theme in the JSON format built by ThemeFileFormat.PrepareForJsonExport, not
        /// in the dictionary-list format. Section headers and the "Auto" row are skipped because
        /// Auto only selects another theme.
        /// </summary>
        private void ExportThemeAsJson(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem || menuItem.DataContext is not ThemeRow row
                || row.IsSectionHeader || row.Name == "Auto")
            {
                return;
            }

            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            // Makes a file name from the display name: each invalid file-name character becomes
            // '_', then surrounding whitespace and trailing dots are removed. "Night: Blue."
            // becomes "Night_ Blue". If the result is blank, "theme" is suggested instead.
            string suggestedName = new string(row.DisplayName.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "JSON theme (*.json)|*.json",
                DefaultExt = ".json",
                FileName = string.IsNullOrWhiteSpace(suggestedName) ? "theme" : suggestedName,
                AddExtension = true,
                OverwritePrompt = true,
            };
            // Passing this makes the preferences window the owner of the dialog.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Export the complete theme that preview and runtime currently use, not
                // just the sparse settings that have been edited.
                Dictionary<string, string> theme = ThemeForExport(row);
                // If AppLogText is missing or does not parse as a color brush, it is filled from
                // the theme's baseline color as #AARRGGBB. An opaque red (A=255, R=255, G=0, B=0)
                // gives "#FFFF0000". If there is no baseline color, the key is left as it was.
                if (!theme.TryGetValue("AppLogText", out string? appLogText)
                    || !ThemeFileFormat.TryGetColorBrush(appLogText, out _))
                {
                    if (ThemeCatalog.TryGetBaselineColor(row.Name, AppDelegate.AppSetting, ColorKeys.AppLogText, out Color baselineLog))
                    {
                        theme["AppLogText"] = $"#{baselineLog.A:X2}{baselineLog.R:X2}{baselineLog.G:X2}{baselineLog.B:X2}";
                    }
                }

                // A BaseOn of "light" or "dark" decides the base. Otherwise the theme's "base"
                // value decides, and anything other than exactly "light" gives "dark". If that key
                // is absent, the indexer throws and the catch below reports the error.
                string baseTheme = row.BaseOn == "light"
                    || (row.BaseOn != "dark" && theme["base"] == "light")
                    ? "light" : "dark";
                JObject exported = ThemeFileFormat.PrepareForJsonExport(theme, row.DisplayName, baseTheme);
                byte[] data = Encoding.UTF8.GetBytes(exported.ToString(Formatting.Indented));
                // SafeWriteFile reports failure through its return value, which this branch turns
                // into an alert.
                if (!SystemService.SafeWriteFile(data, dialog.FileName))
                {
                    Alert.Show("The theme file could not be saved.", "Export theme");
                }
            }
            catch (Exception ex)
            {
                // Any exception from building or writing the theme is shown with its message
                // rather than escaping the click handler.
                Alert.Show("The theme could not be exported. " + ex.Message, "Export theme");
            }
        }

        /// <summary>
        /// Writes every editable row, in list order, into one JSON array. Section headers and Auto
        /// are skipped.
        /// </summary>
        private void ExportAllThemes(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "MelsaVel theme (*.melsaveltheme)|*.melsaveltheme|All Files (*.*)|*.*",
                DefaultExt = "melsaveltheme",
                FileName = "Untitled",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string path = dialog.FileName;
            List<Dictionary<string, string>> import = new List<Dictionary<string, string>>();
            List<ThemeRow> editableRows = ThemeRows.Where(row => !row.IsSectionHeader && row.Name != "Auto").ToList();
            // Seeded with every current display name, so a generated backup name can clash neither
            // with an existing row nor with another generated name.
            HashSet<string> usedDisplayNames = new HashSet<string>(editableRows.Select(row => row.DisplayName), StringComparer.Ordinal);
            foreach (ThemeRow row in editableRows)
            {
                Dictionary<string, string> theme = ThemeForExport(row);

                // A dictionary is imported by its "name" value. A system/custom pair can
                // otherwise overwrite itself in backup files and in the in-app importer.
                if ((TPTheme.SystemThemes.Contains(row.Name) || ThemeCatalog.IsBuiltIn(row.Name))
                    && editableRows.Any(other => !ReferenceEquals(other, row) && other.DisplayName == row.DisplayName))
                {
                    string origin = TPTheme.SystemThemes.Contains(row.Name) ? "System" : "Built-in";
                    string backupName = row.DisplayName + " (" + origin + ")";
                    string uniqueName = backupName;
                    int suffix = 2;
                    // HashSet.Add returns false for a taken name, so the loop tries "Dark
                    // (Built-in) 2", then "3", and so on. The Add that succeeds also reserves the
                    // name for later rows.
                    while (!usedDisplayNames.Add(uniqueName))
                    {
                        uniqueName = backupName + " " + suffix++;
                    }

                    theme["name"] = uniqueName;
                }

                import.Add(theme);
            }

            string json = JsonConvert.SerializeObject(import, Formatting.Indented);
            byte[] sqldata = Encoding.UTF8.GetBytes(json);
            SystemService.SafeWriteFile(sqldata, path);
        }

        /// <summary>
        /// Returns the full effective theme with a base. A BaseOn of "light" or "dark" is used as
        /// is. Otherwise the base is "light" only for the "Light" row, or for the active theme
        /// while the UI is not dark; every other row gets "dark". PrepareForExport then applies the
        /// display name and base.
        /// </summary>
        private static Dictionary<string, string> ThemeForExport(ThemeRow row)
        {
            Dictionary<string, string> theme = ThemeCatalog.GetEffectiveTheme(row.Name, AppDelegate.AppSetting);
            string baseTheme = row.BaseOn;
            if (baseTheme != "light" && baseTheme != "dark")
            {
                baseTheme = row.Name == "Light"
                    || (row.Name == TPTheme.GetThemeName(TPTheme.Current) && !TPTheme.IsDarkTheme())
                    ? "light" : "dark";
            }

            return ThemeFileFormat.PrepareForExport(theme, row.DisplayName, baseTheme);
        }

        /// <summary>
        /// Deletes only editable themes that are stored in settings. System and built-in rows
        /// return at the first check without changing anything.
        /// </summary>
        private void DeleteTheme(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is ThemeRow row)
            {
                if (!row.CanEdit || !AppDelegate.AppSetting.Themes.ContainsKey(row.Name))
                {
                    return;
                }

                // `Current` still exposes Auto's resolved name at this point, so remember whether the
                // theme being deleted is the one driving the UI before we tear it out of the catalog.
                bool activeAutoVariantRemoved = AppDelegate.AppSetting.ThemeName == "Auto"
                    && TPTheme.GetThemeName(TPTheme.Current) == row.Name;
                AppDelegate.AppSetting.Themes.Remove(row.Name);

                // If the user just deleted one of the defaults the modes relied on, fall back
                // to the canonical name so Auto keeps resolving instead of pointing at a gone key.
                if (AppDelegate.AppSetting.DefaultDarkTheme == row.Name)
                {
                    AppDelegate.AppSetting.DefaultDarkTheme = "Dark";
                }

                if (AppDelegate.AppSetting.DefaultLightTheme == row.Name)
                {
                    AppDelegate.AppSetting.DefaultLightTheme = "Light";
                }

                AppDelegate.AppSetting.Save();

                // Falls back to Auto when the deleted theme was selected directly or was the one
                // Auto had resolved to. The last argument is true only in the resolved-by-Auto
                // case.
                if (AppDelegate.AppSetting.ThemeName == row.Name || activeAutoVariantRemoved)
                {
                    TPTheme.SwitchTheme("Auto", "auto", true, activeAutoVariantRemoved);
                    LoadQueryEditorTab();
                    LoadTableDataTab();
                }

                LoadThemes();
            }
        }

        /// <summary>
        /// Picks the name "&lt;DisplayName&gt; copy", then "copy 2", "copy 3" and so on, until the
        /// name is not a settings key, not a system theme and not an existing custom display name.
        /// If "Ocean copy" is taken, the result is "Ocean copy 2".
        /// </summary>
        private void DuplicateTheme(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem || menuItem.DataContext is not ThemeRow row)
            {
                return;
            }

            string name = row.DisplayName + " copy";
            int counter = 2;
            while (AppDelegate.AppSetting.Themes.ContainsKey(name)
                   || TPTheme.SystemThemes.Contains(name)
                   || ThemeCatalog.CustomDisplayNameExists(name, AppDelegate.AppSetting, null))
            {
                name = row.DisplayName + " copy " + counter;
                counter++;
            }

            // Copy the row's effective theme.
            Dictionary<string, string> copy = ThemeForExport(row);
            copy["name"] = name;
            // The loop above guarantees the name is not already a key, so Add cannot throw on a
            // duplicate.
            AppDelegate.AppSetting.Themes.Add(name, copy);
            AppDelegate.AppSetting.Save();
            LoadThemes();
        }

        /// <summary>
        /// The light branch is checked first, so a row counts as light if its name is "Light" or
        /// its BaseOn is "light". Rows that match neither the light nor the dark test are ignored.
        /// Under Auto, the theme is re-applied so the new default takes effect at once.
        /// </summary>
        private void MakeDefaultTheme(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is ThemeRow row)
            {
                if (row.Name == "Light" || row.BaseOn == "light")
                {
                    AppDelegate.AppSetting.DefaultLightTheme = row.Name;
                    AppDelegate.AppSetting.Save();
                    if (AppDelegate.AppSetting.ThemeName == "Auto")
                    {
                        TPTheme.SwitchTheme("Auto", "auto", true, false);
                        LoadQueryEditorTab();
                        LoadTableDataTab();
                    }

                    LoadThemes();
                }
                else if (row.Name == "Dark" || row.BaseOn == "dark")
                {
                    AppDelegate.AppSetting.DefaultDarkTheme = row.Name;
                    AppDelegate.AppSetting.Save();
                    if (AppDelegate.AppSetting.ThemeName == "Auto")
                    {
                        TPTheme.SwitchTheme("Auto", "auto", true, false);
                        LoadQueryEditorTab();
                        LoadTableDataTab();
                    }

                    LoadThemes();
                }
            }
        }

        /// <summary>
        /// Acts only while the row is being renamed. Return commits the name. Escape cancels and
        /// restores the shown name. Marking the key handled keeps it from reaching other handlers.
        /// </summary>
        private void ThemeNameKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is ThemeRow row && row.IsEditing)
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    CommitThemeName(tb, row);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    row.IsEditing = false;
                    tb.Text = row.DisplayName;
                }
            }
        }

        /// <summary>
        /// CommitThemeName returns early once IsEditing is false. So a Return followed by losing
        /// focus commits only once, and Escape, which clears IsEditing first, is not undone by the
        /// focus loss.
        /// </summary>
        private void ThemeNameLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is ThemeRow row)
            {
                CommitThemeName(tb, row);
            }
        }

        private void CommitThemeName(TextBox tb, ThemeRow row)
        {
            if (!row.IsEditing)
            {
                return;
            }

            string newName = tb.Text;
            // Editing ends before validation, so a rejected name also leaves edit mode.
            row.IsEditing = false;

            if (newName == row.DisplayName)
            {
                return;
            }

            // A quick duplicate check with its own message. RenameTheme repeats it and also
            // rejects blank names, built-in names and rows that cannot be edited.
            if (TPTheme.SystemThemes.Contains(newName)
                || AppDelegate.AppSetting.Themes.ContainsKey(newName)
                || ThemeCatalog.CustomDisplayNameExists(newName, AppDelegate.AppSetting, row.Name))
            {
                Alert.Show("The name " + newName + " is already taken. Please choose a different name.", "Error");
                return;
            }

            RenameTheme(row, newName);
        }

        /// <summary>
        /// Moves the settings entry to the new key, updating the "name" value inside the dictionary
        /// and any default light/dark name that pointed at the old key. A row with no settings
        /// entry, or with a null dictionary, changes nothing.
        /// </summary>
        private void RenameTheme(ThemeRow row, string name)
        {
            if (name == row.DisplayName)
            {
                row.IsEditing = false;
                return;
            }

            if (!row.CanEdit || string.IsNullOrWhiteSpace(name)
                || TPTheme.SystemThemes.Contains(name) || ThemeCatalog.IsBuiltIn(name)
                || AppDelegate.AppSetting.Themes.ContainsKey(name)
                || ThemeCatalog.CustomDisplayNameExists(name, AppDelegate.AppSetting, row.Name))
            {
                row.IsEditing = false;
                Alert.Show("Please choose a non-empty theme name that is not already in use.", "Error");
                return;
            }

            if (AppDelegate.AppSetting.Themes.ContainsKey(row.Name))
            {
                Dictionary<string, string>? colors = AppDelegate.AppSetting.Themes[row.Name];
                if (colors != null)
                {
                    // `ThemeName` stores the selected variant, not its resolved display name.
                    // Under Auto, `Current` resolves depending on the OS appearance.
                    bool autoResolvedTargetIsSelected = TPTheme.GetThemeName(TPTheme.Current) == row.Name;
                    if (colors.ContainsKey("name"))
                    {
                        colors["name"] = name;
                    }
                    else
                    {
                        colors.Add("name", name);
                    }

                    // The new key was checked to be absent, so Add does not throw. The same
                    // dictionary instance is moved before the old key is removed.
                    AppDelegate.AppSetting.Themes.Add(name, colors);
                    AppDelegate.AppSetting.Themes.Remove(row.Name);

                    if (AppDelegate.AppSetting.DefaultDarkTheme == row.Name)
                    {
                        AppDelegate.AppSetting.DefaultDarkTheme = name;
                    }

                    if (AppDelegate.AppSetting.DefaultLightTheme == row.Name)
                    {
                        AppDelegate.AppSetting.DefaultLightTheme = name;
                    }

                    // A theme selected directly is re-applied under its new name with the row's
                    // base. If Auto had resolved to the renamed theme, Auto is re-resolved
                    // instead.
                    if (AppDelegate.AppSetting.ThemeName == row.Name)
                    {
                        TPTheme.SwitchTheme(name, row.BaseOn ?? "", false, false);
                        LoadQueryEditorTab();
                        LoadTableDataTab();
                    }
                    else if (autoResolvedTargetIsSelected && AppDelegate.AppSetting.ThemeName == "Auto")
                    {
                        TPTheme.SwitchTheme("Auto", "auto", false, true);
                    }

                    AppDelegate.AppSetting.Save();
                    LoadThemes();
                }
            }
        }

        /// <summary>
        /// When the tree item for WillEditTheme loads, the row enters rename mode. WillEditTheme is
        /// cleared after the first match, even if no matching TextBox was found, so only one row
        /// starts editing.
        /// </summary>
        private void ThemeRowLoaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(WillEditTheme))
            {
                if (sender is TreeViewItem item && item.Header is ThemeRow row && row.Name == WillEditTheme)
                {
                    row.IsEditing = true;
                    TextBox? tb = item.VisualDownwardSearch<TextBox>();
                    if (tb != null && tb.Name == "ColorRowKeyTb")
                    {
                        tb.Text = row.DisplayName;
                        // Focus is given 100 ms later, from a thread-pool continuation marshalled
                        // back through Dispatcher.Invoke. The guard skips it if editing has ended,
                        // or if the TextBox has unloaded, is hidden, or is now bound to a
                        // different row.
                        Task.Delay(100).ContinueWith(_ =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                if (!row.IsEditing || !tb.IsLoaded || !tb.IsVisible || tb.DataContext != row)
                                {
                                    return;
                                }
                                Keyboard.Focus(tb);
                                tb.Focus();
                                tb.SelectAll();
                            });
                        });
                    }

                    WillEditTheme = null;
                }
            }
        }

        /// <summary>
        /// Walks up from the button to its TreeViewItem, then down to the first TextBox. The
        /// delayed focus is used only when that TextBox is named "ColorRowKeyTb".
        /// </summary>
        private void EditThemeName(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is ThemeRow row)
            {
                if (!row.CanEdit)
                {
                    return;
                }
                row.IsEditing = true;

                TreeViewItem? item = button.VisualUpwardSearch<TreeViewItem>();
                if (item != null)
                {
                    TextBox? tb = item.VisualDownwardSearch<TextBox>();
                    if (tb != null && tb.Name == "ColorRowKeyTb")
                    {
                        tb.Text = row.DisplayName;
                        Task.Delay(100).ContinueWith(_ =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                if (!row.IsEditing || !tb.IsLoaded || !tb.IsVisible || tb.DataContext != row)
                                {
                                    return;
                                }
                                Keyboard.Focus(tb);
                                tb.Focus();
                                tb.SelectAll();
                            });
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Maps the saved language to a combobox index. Index 0 is the system item, 1 is the
        /// separator, and locales start at 2, so the locale at position 1 gives 3. An unknown or
        /// empty language gives 0, the system item.
        /// </summary>
        private int GetLanguageIndex()
        {
            int index = Localizer.SupportedLocales.IndexOf(AppDelegate.AppSetting.Language);
            if (index < 0)
            {
                return 0;
            }
            else
            {
                return index + 2;
            }
        }

        /// <summary>
        /// The handler is detached during the rebuild so that Clear and setting SelectedIndex do
        /// not call SwitchLocale. The system item carries an empty string, and LanguageChanged
        /// passes that string to SwitchLocale.
        /// </summary>
        private void SetupLanguage()
        {
            LanguageCbb.SelectionChanged -= LanguageChanged;

            LanguageSource.Clear();
            LanguageSource.Add(new ComboBoxItem { Content = Localizer.Localized("System_Language"), DataContext = "" });
            LanguageSource.Add(new Separator());
            foreach (string localeKey in Localizer.SupportedLocales)
            {
                LanguageSource.Add(new ComboBoxItem { Content = Localizer.Localized(localeKey), DataContext = localeKey });
            }

            LanguageCbb.SelectedIndex = GetLanguageIndex();

            LanguageCbb.SelectionChanged += LanguageChanged;
        }

        /// <summary>
        /// The checkbox shows the inverse of IsDisableAssistantTab. Handlers are detached so that
        /// setting IsChecked neither saves nor shows the warning. The method is public because
        /// NotifyAssistantTabChanged calls it on every open preferences window.
        /// </summary>
        public void SetupAIAssistant()
        {
            AssistantCb.Checked -= AssistantCbbCheckChanged;
            AssistantCb.Unchecked -= AssistantCbbCheckChanged;

            AssistantCb.IsChecked = !AppDelegate.AppSetting.IsDisableAssistantTab;

            AssistantCb.Checked += AssistantCbbCheckChanged;
            AssistantCb.Unchecked += AssistantCbbCheckChanged;
        }

        private void LanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                Localizer.SwitchLocale(selectedItem.DataContext?.ToString() ?? "");
            }
        }

        /// <summary>
        /// Checking the box shows the warning before enabling the assistant. Unchecking disables
        /// it. Both paths save and then notify every window.
        /// </summary>
        private void AssistantCbbCheckChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                if (checkBox.IsChecked == true)
                {
                    Alert.Show(Localizer.Localized("AI_Assistant_warning_message"), Localizer.Localized("Warning"));
                }
                AppDelegate.AppSetting.IsDisableAssistantTab = checkBox.IsChecked != true;

                AppDelegate.AppSetting.Save();

                NotifyAssistantTabChanged();
            }
        }

        /// <summary>
        /// Loops over a copied list of the application's windows. Each workspace window updates its
        /// assistant tab, and every preferences window, including this one, re-reads the setting.
        /// SetupAIAssistant detaches its handlers first, so that refresh does not save again.
        /// </summary>
        public static void NotifyAssistantTabChanged()
        {
            foreach (Window window in System.Windows.Application.Current.Windows.OfType<Window>().ToList())
            {
                if (window is WorkspaceWindow workspaceWindow)
                {
                    workspaceWindow.UpdateAssistantTab();
                }
                if (window is PreferencesWindow prefWindow)
                {
                    prefWindow.SetupAIAssistant();
                }
            }
        }

        /// <summary>
        /// The space-size combobox selects the last item whose DataContext string equals
        /// GetEditorIndentSize(). With items "2", "4", "8" and a size of 4, the index is 1. If
        /// nothing matches, the index is 0.
        /// </summary>
        private void SetupEditorIndent()
        {
            // Disable events while setting up
            DisableIndentEvents();

            UpdateIndentSelection();

            int index = 0;
            for (int i = 0; i < SpaceNumberCbb.Items.Count; i++)
            {
                var item = SpaceNumberCbb.Items[i];
                if (item is ComboBoxItem comboItem && comboItem.DataContext != null)
                {
                    if (comboItem.DataContext.ToString() == AppDelegate.AppSetting.GetEditorIndentSize().ToString())
                    {
                        index = i;
                    }
                }
            }
            SpaceNumberCbb.SelectedIndex = index;


            // Indent style combobox — find the right item by DataContext.
            string indentStyle = AppDelegate.AppSetting.GetEditorIndentStyle();
            // FirstOrDefault gives null when no item matches, which clears the selection. The
            // tabular hint shows for every style except "standard".
            IndentStyleCbb.SelectedItem = IndentStyleCbb.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => item.DataContext is string s && s == indentStyle);
            TabularIndentHint.Visibility = indentStyle == "standard" ? Visibility.Collapsed : Visibility.Visible;

            // Re-enable events
            EnableIndentEvents();
        }

        /// <summary>
        /// Any IndentType other than 1 is shown as Tabs.
        /// </summary>
        private void UpdateIndentSelection()
        {
            // 0 is Tab, 1 is Spaces.
            if (AppDelegate.AppSetting.IndentType == 1)
            {
                IndentTabsChb.IsChecked = false;
                IndentSpacesChb.IsChecked = true;
            }
            else
            {
                IndentTabsChb.IsChecked = true;
                IndentSpacesChb.IsChecked = false;
            }
        }

        /// <summary>
        /// Only Checked is subscribed, and the radio buttons uncheck each other, so only the newly
        /// checked button acts. The setting is written only when it changes.
        /// </summary>
        private void IndentSpacesCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton radioButton || radioButton.IsChecked != true)
            {
                return;
            }

            if (AppDelegate.AppSetting.IndentType != 1)
            {
                AppDelegate.AppSetting.IndentType = 1;
                AppDelegate.AppSetting.Save();
                NotifyEditConfigsChanged();
            }
        }

        private void IndentTabsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton radioButton || radioButton.IsChecked != true)
            {
                return;
            }

            if (AppDelegate.AppSetting.IndentType != 0)
            {
                AppDelegate.AppSetting.IndentType = 0;
                AppDelegate.AppSetting.Save();
                NotifyEditConfigsChanged();
            }
        }

        /// <summary>
        /// The size is parsed from DataContext and accepted only if it is in
        /// SettingConstants.IndentSizes; other values are ignored.
        /// </summary>
        private void SpaceNumberChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem comboBoxItem && comboBoxItem.DataContext != null)
            {
                if (int.TryParse(comboBoxItem.DataContext.ToString(), out int selectedNumber))
                {
                    if (MelsaVel.Source.Models.Setting.SettingConstants.IndentSizes.Contains(selectedNumber))
                    {
                        AppDelegate.AppSetting.TabWidthSpaces = selectedNumber;
                        AppDelegate.AppSetting.Save();
                        NotifyEditConfigsChanged();
                    }
                }
            }
        }

        private void IndentStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem comboBoxItem && comboBoxItem.DataContext is string styleValue)
            {
                if (styleValue != AppDelegate.AppSetting.GetEditorIndentStyle())
                {
                    AppDelegate.AppSetting.IndentStyle = styleValue;
                    AppDelegate.AppSetting.Save();
                    NotifyEditConfigsChanged();
                }
            }
        }

        /// <summary>
        /// Must be paired with EnableIndentEvents. An extra += attaches a handler twice, and each
        /// change would then be saved twice.
        /// </summary>
        private void DisableIndentEvents()
        {
            IndentSpacesChb.Checked -= IndentSpacesCheckedChanged;
            IndentTabsChb.Checked -= IndentTabsCheckedChanged;
            SpaceNumberCbb.SelectionChanged -= SpaceNumberChanged;
            IndentStyleCbb.SelectionChanged -= IndentStyleChanged;
        }

        private void EnableIndentEvents()
        {
            IndentSpacesChb.Checked += IndentSpacesCheckedChanged;
            IndentTabsChb.Checked += IndentTabsCheckedChanged;
            SpaceNumberCbb.SelectionChanged += SpaceNumberChanged;
            IndentStyleCbb.SelectionChanged += IndentStyleChanged;
        }

        #region Font Handling

        /// <summary>
        /// Fills the combobox with each distinct style name from the family's typefaces, in the
        /// order they are enumerated. A blank current style becomes "Normal" and is written through
        /// setFontStyle. If the saved style is missing, for example "Italic" in a family with only
        /// "Normal", the first item is selected and written back so the setting matches the
        /// control.
        /// </summary>
        private void LoadFontStyles(FontFamily font, string currentFontStyle, Action<string> setFontStyle, ComboBox comboBox, SelectionChangedEventHandler selectionHandler)
        {
            var typefaces = font.GetTypefaces();
            var seen = new HashSet<string>();
            bool matchFound = false;
            int index = 0, matchIndex = 0;

            if (string.IsNullOrWhiteSpace(currentFontStyle))
            {
                currentFontStyle = "Normal";
                setFontStyle("Normal");
            }

            comboBox.Items.Clear();
            foreach (var typeface in typefaces)
            {
                string style = typeface.Style.ToString();
                if (seen.Add(style))
                {
                    var item = new ComboBoxItem { Content = style };
                    comboBox.Items.Add(item);
                    if (style == currentFontStyle)
                    {
                        matchIndex = index;
                        matchFound = true;
                    }
                    index++;
                }
            }

            // The selection is set with the caller's handler detached, so loading the list does
            // not count as a user change.
            comboBox.SelectionChanged -= selectionHandler;
            comboBox.SelectedIndex = matchIndex;
            comboBox.SelectionChanged += selectionHandler;

            if (!matchFound && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                setFontStyle(selectedItem.Content.ToString());
            }
        }

        /// <summary>
        /// Lists only the typefaces whose style is expectedStyle. The label is the weight alone
        /// when the stretch is Normal, and "Weight-Stretch" otherwise, such as "Bold-Condensed".
        /// Unlike styles, labels are not de-duplicated. The missing-value fallback works the same
        /// as in LoadFontStyles.
        /// </summary>
        private void LoadFontWeights(FontFamily font, string expectedStyle, string currentWeight, Action<string> setFontWeight, ComboBox comboBox, SelectionChangedEventHandler selectionHandler)
        {
            var typefaces = font.GetTypefaces();
            int index = 0, matchIndex = 0;
            bool matchFound = false;

            if (string.IsNullOrWhiteSpace(currentWeight))
            {
                currentWeight = "Normal";
                setFontWeight("Normal");
            }

            comboBox.Items.Clear();
            foreach (var typeface in typefaces)
            {
                if (typeface.Style.ToString() != expectedStyle) continue;

                string weight = typeface.Stretch.ToString() == "Normal"
                                ? typeface.Weight.ToString()
                                : $"{typeface.Weight}-{typeface.Stretch}";

                var item = new ComboBoxItem { Content = weight };
                comboBox.Items.Add(item);

                if (weight == currentWeight)
                {
                    matchIndex = index;
                    matchFound = true;
                }
                index++;
            }

            comboBox.SelectionChanged -= selectionHandler;
            comboBox.SelectedIndex = matchIndex;
            comboBox.SelectionChanged += selectionHandler;

            if (!matchFound && comboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                setFontWeight(selectedItem.Content.ToString());
            }
        }

        #endregion

        /// <summary>
        /// The vendor table is filled before the vendor detail is reloaded.
        /// </summary>
        private void LoadAITab()
        {
            LoadVendorsTable(null);
            ReloadVendorDetail();
        }

    }
}
