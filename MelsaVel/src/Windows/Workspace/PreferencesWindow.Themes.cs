using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace;

/// <summary>
/// The Fonts &amp; Colors tab: the theme list (system, built-in and the user's themes; picking
/// one switches to it), the colours of the current theme for the editor, the data grid and the
/// application, a sample editor and a sample grid, and the hex field that changes one colour.
/// </summary>
public partial class PreferencesWindow
{
    /// <summary>
    /// True only while LoadThemes rebuilds the list, so selection events raised by the rebuild
    /// never count as the user picking a theme.
    /// </summary>
    private bool IsLoadingThemes;
    private ColorRow EditingColorRow;

    private const string SampleSQL =
        "-- Sample query\n" +
        "SELECT id, `name`, \"comment\", [created_at], COUNT(*) AS total\n" +
        "FROM users\n" +
        "WHERE approved = 'true' AND score > 10.5\n" +
        "GROUP BY id\n" +
        "ORDER BY created_at DESC;";

    private void LoadThemes()
    {
        // Set before the rows are cleared: clearing and re-assigning ItemsSource raises
        // SelectedItemChanged, which ThemeTreeSelectedItemChanged ignores while this is true. The
        // finally block clears it even if a lookup throws.
        IsLoadingThemes = true;
        try
        {
            var setting = AppDelegate.AppSetting;
            string selected = setting.ThemeName;
            bool IsDefault(string name) => name == setting.DefaultLightTheme || name == setting.DefaultDarkTheme;

            ThemeRows.Clear();
            ThemeRows.Add(ThemeRow.Section(Localizer.Localized("Preferences_system_themes")));
            // System themes keep the fixed order Auto, Light, Dark, and only names in
            // TPTheme.SystemThemes are listed.
            foreach (var name in new[] { "Auto", "Light", "Dark" }.Where(TPTheme.SystemThemes.Contains))
            {
                string baseOn = name == "Light" ? "light" : name == "Dark" ? "dark" : "auto";
                ThemeRows.Add(new ThemeRow(name, baseOn, IsDefault(name), name == selected));
            }
            var builtIn = ThemeCatalog.GetBuiltInThemes(setting);
            if (builtIn.Count > 0)
            {
                ThemeRows.Add(ThemeRow.Section(Localizer.Localized("Preferences_builtin_themes")));
                foreach (var theme in builtIn)
                {
                    ThemeRows.Add(new ThemeRow(theme.Id, theme.BaseOn, IsDefault(theme.Id), theme.Id == selected));
                }
            }
            // A stored theme whose name is a system or built-in theme is left out here, so each
            // name appears in one section only. With no stored themes the list is empty and the
            // section is skipped.
            var custom = (setting.Themes?.Keys ?? Enumerable.Empty<string>())
                .Where(name => !TPTheme.SystemThemes.Contains(name) && !ThemeCatalog.IsBuiltIn(name))
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (custom.Count > 0)
            {
                ThemeRows.Add(ThemeRow.Section(Localizer.Localized("Preferences_custom_themes")));
                foreach (var name in custom)
                {
                    // The stored "base" value is lower-cased; a missing or blank value falls back
                    // to "dark".
                    string baseOn = ThemeCatalog.TryGetThemeValue(name, setting, "base", out var stored) && !string.IsNullOrWhiteSpace(stored)
                        ? stored.ToLowerInvariant()
                        : "dark";
                    ThemeRows.Add(new ThemeRow(name, baseOn, IsDefault(name), name == selected));
                }
            }
            // Clearing ItemsSource first makes the tree take the same collection instance again as
            // a new source.
            ThemeTreeView.ItemsSource = null;
            ThemeTreeView.ItemsSource = ThemeRows;
        }
        finally
        {
            IsLoadingThemes = false;
        }
    }

    /// <summary>
    /// After the theme changed (here or elsewhere), the list marks the theme now chosen.
    /// </summary>
    private void ThemeSelectionChanged()
    {
        LoadThemes();
    }

    private void ThemeTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (IsLoadingThemes || e.NewValue is not ThemeRow row || row.IsSectionHeader) return;
        // Picking the theme already in use does nothing, so no switch or reload happens.
        if (row.Name == AppDelegate.AppSetting.ThemeName) return;
        // An open hex field is dropped without applying, since its row belongs to the colours of
        // the theme being left.
        CloseThemeHexEditor(false);
        // Switching reloads every window, this one included (NofifyThemeChanged).
        TPTheme.SwitchTheme(row.Name, row.BaseOn ?? "", true, false);
        LoadQueryEditorTab();
        LoadTableDataTab();
    }

    private void LoadQueryEditorTab()
    {
        // Editor keys plus JSONKeyText go here; LoadApplicationThemeTab excludes exactly these and
        // the Grid and Content keys, so each key lands in one tab only.
        EditorColorTreeView.ItemsSource = ColorRows(key => key.StartsWith("Editor", StringComparison.Ordinal) || key == nameof(ColorKeys.JSONKeyText));
        // The sample text is set only when empty, so anything typed in the sample editor survives
        // a theme switch.
        if (SampleEditor.Text.Length == 0)
        {
            SampleEditor.Text = SampleSQL;
        }
        SampleEditor.LoadSQLTheme();
    }

    private void LoadTableDataTab()
    {
        DataColorTreeView.ItemsSource = ColorRows(key => key.StartsWith("Grid", StringComparison.Ordinal) || key.StartsWith("Content", StringComparison.Ordinal));
        // A sample of the grid: a plain row, a modified, a deleted and an inserted one.
        TableData.ItemsSource = new List<ColorRow>
        {
            new ColorRow("1", "Plain row", "true", "2024-01-01 09:00:00", 0, ColorKeys.GridText),
            new ColorRow("2", "Modified row", "false", "2024-01-02 10:30:00", 1, ColorKeys.ContentModifiedBackground),
            new ColorRow("3", "Deleted row", "true", "2024-01-03 12:15:00", 2, ColorKeys.ContentDeletedRowBackground),
            new ColorRow("4", "Inserted row", "false", "2024-01-04 18:45:00", 3, ColorKeys.ContentInsertedBackground),
        };
    }

    private void LoadApplicationThemeTab()
    {
        ApplicationColorTreeView.ItemsSource = ColorRows(key =>
            !key.StartsWith("Editor", StringComparison.Ordinal) && key != nameof(ColorKeys.JSONKeyText) &&
            !key.StartsWith("Grid", StringComparison.Ordinal) && !key.StartsWith("Content", StringComparison.Ordinal));
    }

    private static List<ColorRow> ColorRows(Func<string, bool> belongs)
    {
        // Rows follow the declaration order of ColorKeys.
        return Enum.GetValues<ColorKeys>()
            .Where(key => belongs(key.ToString()))
            .Select(key => new ColorRow(ColorKeyName(key), key))
            .ToList();
    }

    /// "GridOddRowBackground" reads "Grid odd row background".
    private static string ColorKeyName(ColorKeys key)
    {
        // A space goes between a lower-case letter or digit and a capital, and before the last
        // capital of an acronym: "JSONKeyText" becomes "JSON Key Text", then "json key text", then
        // "Json key text".
        var words = Regex.Replace(key.ToString(), "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ").ToLowerInvariant();
        return char.ToUpperInvariant(words[0]) + words.Substring(1);
    }

    private void ColorTreeMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a colour row selected in the tree that raised the double-click opens the field.
        if (sender is not TreeView tree || tree.SelectedItem is not ColorRow row) return;
        EditingColorRow = row;
        ThemeHexEditorTb.Text = row.HexText;
        ThemeHexEditorPopup.IsOpen = true;
        // Focus plus select-all lets typing replace the current value at once.
        ThemeHexEditorTb.Focus();
        ThemeHexEditorTb.SelectAll();
        e.Handled = true;
    }

    private void ThemeHexEditorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CloseThemeHexEditor(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseThemeHexEditor(false);
            e.Handled = true;
        }
    }

    private void ThemeHexEditorPopupClosed(object sender, EventArgs e)
    {
        // Closed by a click elsewhere: the typed value is dropped.
        EditingColorRow = null;
    }

    /// <summary>
    /// Closes the hex field of a colour; with `apply`, a valid value becomes the colour of the
    /// current theme and every window reloads its colours.
    /// </summary>
    private void CloseThemeHexEditor(bool apply)
    {
        // The row is taken and the field cleared before the popup closes, because closing raises
        // Closed, which also clears EditingColorRow.
        var row = EditingColorRow;
        EditingColorRow = null;
        ThemeHexEditorPopup.IsOpen = false;
        if (!apply || row == null) return;
        // Spaces and every leading '#' are stripped, then exactly one '#' is added, so "ff8800",
        // "#ff8800" and " ##ff8800 " are all read alike.
        var text = ThemeHexEditorTb.Text.Trim().TrimStart('#');
        // Text the parser rejects is dropped without a message and nothing is saved.
        if (!ThemeFileFormat.TryGetColorBrush("#" + text, out SolidColorBrush brush)) return;
        AppDelegate.AppSetting.SaveThemeColor(brush, row.Key);
        AppDelegate.AppSetting.Save();
        // Switching to the current theme's own name makes every window load the changed colour.
        TPTheme.SwitchTheme(AppDelegate.AppSetting.ThemeName, "", false, true);
    }
}
