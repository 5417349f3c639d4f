/*
 * Edits two application settings: the query-parameter pattern chosen in RegexCbb and whether
 * variables are searched inside quoted strings. The checkbox is saved as soon as it changes, while
 * the pattern choice is saved only when the window closes. LastSynchronizedRegex records the
 * pattern last read from or written to the settings. This lets a settings change made elsewhere
 * replace the selection on activation, but only if the user has not changed it in this window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Interaction logic for QueryParamsWindow.xaml
    /// </summary>
    public partial class QueryParamsWindow : Window
    {
        /// <summary>
        /// Applied as a SelectedIndex but compared with the number parsed from the selected item's
        /// DataContext.
        /// </summary>
        private int LastSynchronizedRegex;
        /// <summary>
        /// Starts true, so any checkbox change event raised before the first RefreshQuotedSearch is
        /// ignored.
        /// </summary>
        private bool IsRefreshingQuotedSearch = true;

        public QueryParamsWindow()
        {
            LastSynchronizedRegex = AppDelegate.AppSetting.QueryParamsRegex;
            InitializeComponent();
            RegexCbb.SelectedIndex = LastSynchronizedRegex;
            RefreshQuotedSearch();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // This refresh is the safe one: it applies only when the user has not
            // changed the unsaved editor selection since the last external refresh.
            RefreshFormatIfUnchanged();
            RefreshQuotedSearch();
            UpdateExample();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            int? selectedRegex = GetSelectedRegex();
            // Example: if the last sync was 0 and the user picked the item whose DataContext is
            // "2", the setting becomes 2 and is saved. If nothing parses, nothing is saved.
            if (selectedRegex != null && selectedRegex != LastSynchronizedRegex)
            {
                if (AppDelegate.AppSetting.QueryParamsRegex != selectedRegex)
                {
                    AppDelegate.AppSetting.QueryParamsRegex = selectedRegex.GetValueOrDefault();
                    AppDelegate.AppSetting.Save();
                }
                LastSynchronizedRegex = selectedRegex.GetValueOrDefault();
            }

            base.OnClosing(e);
        }

        private int? GetSelectedRegex()
        {
            if (RegexCbb.SelectedItem is ComboBoxItem item &&
                item.DataContext is string regex &&
                int.TryParse(regex, out var selectedRegex))
            {
                return selectedRegex;
            }
            return null;
        }

        private void RefreshFormatIfUnchanged()
        {
            int? selectedRegex = GetSelectedRegex();
            // Example: the last sync was 0 and the setting has since become 1. If the selection is
            // still 0, it moves to 1. If the user picked 2, that choice is kept.
            if (selectedRegex != null && selectedRegex != LastSynchronizedRegex)
            {
                return;
            }
            LastSynchronizedRegex = AppDelegate.AppSetting.QueryParamsRegex;
            RegexCbb.SelectedIndex = LastSynchronizedRegex;
        }

        private void RefreshQuotedSearch()
        {
            // The flag stops the change handler from writing back the value being loaded.
            // Resetting it in finally keeps later user clicks working even if the assignment
            // throws.
            IsRefreshingQuotedSearch = true;
            try
            {
                SearchInQuotedStringsCheckBox.IsChecked = AppDelegate.AppSetting.EnableSearchVariableInString;
            }
            finally
            {
                IsRefreshingQuotedSearch = false;
            }
        }

        private void SearchInQuotedStringsChanged(object sender, RoutedEventArgs e)
        {
            if (IsRefreshingQuotedSearch || sender is not CheckBox checkBox)
            {
                return;
            }
            var enabled = checkBox.IsChecked.GetValueOrDefault();
            // Skips the save when the setting already has this value.
            if (AppDelegate.AppSetting.EnableSearchVariableInString == enabled)
            {
                return;
            }
            AppDelegate.AppSetting.EnableSearchVariableInString = enabled;
            AppDelegate.AppSetting.Save();
        }

        private void RegexSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateExample();
        }

        private void UpdateExample()
        {
            // The item's Tag holds the placeholder text shown in both samples, and the second
            // sample is inserted into the localized description.
            if (RegexCbb.SelectedItem is ComboBoxItem item && item.Tag is string exampleName) 
            {
                ExampleTextBlock.Text = $"SELECT * FROM {exampleName}";
                ValueWithQuotesTextBlock.Text = String.Format(
                    Localizer.Localized("Query_params_value_with_quotes_description"), 
                    $"UPDATE users SET name = {exampleName};");
            }
        }
    }
}
