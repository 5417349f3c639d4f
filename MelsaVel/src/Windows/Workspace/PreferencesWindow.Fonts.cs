using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace;

/// <summary>
/// The fonts of the Fonts &amp; Colors tab: the family, style, weight and size of the editor, the
/// data grids and the sidebar (the Editor*, Data* and LeftSidebar* font settings). The style and
/// weight lists come from the chosen family through LoadFontStyles and LoadFontWeights.
/// </summary>
public partial class PreferencesWindow
{
    /// <summary>The sizes the editor's font size menu offers.</summary>
    private static readonly int[] FontSizeChoices = { 12, 13, 14, 15, 16, 18, 24, 28, 34, 48 };

    private List<FontSettingRow> FontRows;

    /// <summary>One font setting: its controls, how it reads and writes the setting, and the handlers of its lists.</summary>
    private sealed class FontSettingRow
    {
        public ComboBox Family, Style, Weight, Size;
        public Func<string> GetFamily, GetStyle, GetWeight;
        public Func<double> GetSize;
        public Action<string> SetFamily, SetStyle, SetWeight;
        public Action<double> SetSize;
        public SelectionChangedEventHandler FamilyChanged, StyleChanged, WeightChanged, SizeChanged;
    }

    private void FontsLoaded(object sender, RoutedEventArgs e)
    {
        // The rows and their handlers are built only once, so later runs of this Loaded handler
        // reuse the same delegates and the -= below can detach them.
        FontRows ??= new List<FontSettingRow>
        {
            NewFontRow(EditorFontFamilyCbb, EditorFontStyleCbb, EditorFontWeightCbb, EditorFontSizeCbb,
                () => AppDelegate.AppSetting.GetEditorFontFamily(), value => AppDelegate.AppSetting.EditorFontFamily = value,
                () => AppDelegate.AppSetting.GetEditorFontStyle(), value => AppDelegate.AppSetting.EditorFontStyle = value,
                () => AppDelegate.AppSetting.GetEditorFontWeight(), value => AppDelegate.AppSetting.EditorFontWeight = value,
                () => AppDelegate.AppSetting.GetEditorFontSize(), value => AppDelegate.AppSetting.EditorFontSize = value),
            NewFontRow(DataFontFamilyCbb, DataFontStyleCbb, DataFontWeightCbb, DataFontSizeCbb,
                () => AppDelegate.AppSetting.GetDataFontFamily(), value => AppDelegate.AppSetting.DataFontFamily = value,
                () => AppDelegate.AppSetting.GetDataFontStyle(), value => AppDelegate.AppSetting.DataFontStyle = value,
                () => AppDelegate.AppSetting.GetDataFontWeight(), value => AppDelegate.AppSetting.DataFontWeight = value,
                () => AppDelegate.AppSetting.GetDataFontSize(), value => AppDelegate.AppSetting.DataFontSize = value),
            NewFontRow(SidebarFontFamilyCbb, SidebarFontStyleCbb, SidebarFontWeightCbb, SidebarFontSizeCbb,
                () => AppDelegate.AppSetting.GetLeftSideBarFontFamily(), value => AppDelegate.AppSetting.LeftSidebarFontFamily = value,
                () => AppDelegate.AppSetting.GetLeftSideBarFontStyle(), value => AppDelegate.AppSetting.LeftSidebarFontStyle = value,
                () => AppDelegate.AppSetting.GetLeftSideBarFontWeight(), value => AppDelegate.AppSetting.LeftSidebarFontWeight = value,
                () => AppDelegate.AppSetting.GetLeftSideBarFontSize(), value => AppDelegate.AppSetting.LeftSidebarFontSize = value),
        };
        // One family list, sorted case-insensitively in the current culture, is shared by all
        // three rows.
        var families = Fonts.SystemFontFamilies.Select(family => family.Source).OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToList();
        foreach (var row in FontRows)
        {
            // The handler is detached while the list and selection are set, so filling the
            // controls does not write the setting back and save it.
            row.Family.SelectionChanged -= row.FamilyChanged;
            row.Family.ItemsSource = families;
            row.Family.SelectedItem = row.GetFamily();
            row.Family.SelectionChanged += row.FamilyChanged;
            row.Size.SelectionChanged -= row.SizeChanged;
            row.Size.ItemsSource = FontSizeChoices;
            // The list holds boxed ints, so the size is cast to match: 14.0 selects 14, 14.5
            // truncates to 14, and a size not in the list, such as 20, selects nothing.
            row.Size.SelectedItem = (int)row.GetSize();
            row.Size.SelectionChanged += row.SizeChanged;
            LoadFontStylesAndWeights(row);
        }
    }

    private FontSettingRow NewFontRow(ComboBox family, ComboBox style, ComboBox weight, ComboBox size,
        Func<string> getFamily, Action<string> setFamily, Func<string> getStyle, Action<string> setStyle,
        Func<string> getWeight, Action<string> setWeight, Func<double> getSize, Action<double> setSize)
    {
        var row = new FontSettingRow
        {
            Family = family, Style = style, Weight = weight, Size = size,
            GetFamily = getFamily, SetFamily = setFamily, GetStyle = getStyle, SetStyle = setStyle,
            GetWeight = getWeight, SetWeight = setWeight, GetSize = getSize, SetSize = setSize,
        };
        // Each handler captures this row, so the three rows never share a delegate.
        row.FamilyChanged = (sender, e) =>
        {
            // A cleared selection is ignored rather than written.
            if (row.Family.SelectedItem is not string name) return;
            row.SetFamily(name);
            // The old style and weight may not exist in the new family, so both lists are refilled
            // from it.
            LoadFontStylesAndWeights(row);
            SaveFontSettings();
        };
        row.StyleChanged = (sender, e) =>
        {
            if (row.Style.SelectedItem is not ComboBoxItem item) return;
            row.SetStyle(item.Content.ToString());
            // Weights depend on the style, so only the weight list is refilled and the style list
            // stays as it is.
            LoadFontWeights(new FontFamily(row.GetFamily()), item.Content.ToString(), row.GetWeight(), row.SetWeight, row.Weight, row.WeightChanged);
            SaveFontSettings();
        };
        row.WeightChanged = (sender, e) =>
        {
            if (row.Weight.SelectedItem is not ComboBoxItem item) return;
            row.SetWeight(item.Content.ToString());
            SaveFontSettings();
        };
        row.SizeChanged = (sender, e) =>
        {
            // Only boxed ints from FontSizeChoices pass; any other item is ignored.
            if (row.Size.SelectedItem is not int value) return;
            row.SetSize(value);
            SaveFontSettings();
        };
        return row;
    }

    /// <summary>Fills the style list from the row's family, then the weights of the style it shows.</summary>
    private void LoadFontStylesAndWeights(FontSettingRow row)
    {
        var font = new FontFamily(row.GetFamily());
        LoadFontStyles(font, row.GetStyle(), row.SetStyle, row.Style, row.StyleChanged);
        // With no style shown, the weights are loaded for "Normal".
        string style = (row.Style.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "Normal";
        LoadFontWeights(font, style, row.GetWeight(), row.SetWeight, row.Weight, row.WeightChanged);
    }

    /// <summary>
    /// Every change is saved at once and announced, with no separate apply step.
    /// </summary>
    private static void SaveFontSettings()
    {
        AppDelegate.AppSetting.Save();
        NotifySettingChanged();
    }
}
