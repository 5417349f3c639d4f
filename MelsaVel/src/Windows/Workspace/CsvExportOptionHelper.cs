/*
 * Maps CSV export quote and delimiter options between saved strings and WPF ComboBox items. Each
 * Select method first tags the box's existing items with canonical values taken from their shown
 * labels. It then selects the item whose Tag equals the normalized saved value, adding a new item
 * when none matches. The Get methods read back the selected item's Tag, falling back to
 * SelectedValue and then the box's Text, and normalize the result. Tagging has to run before
 * selection, because matching looks only at Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace
{
    internal static class CsvExportOptionHelper
    {
        public const string QuoteIfNeededValue = "";
        public const string SpaceValue = " ";
        public const string TabDelimiterValue = "\t";
        /// <summary>
        /// Tag for the "Custom..." item: a marker, not a delimiter, so GetSelectedDelimiterValue
        /// skips it and never returns it.
        /// </summary>
        private const string CustomDelimiterValue = "__melsavel_custom_delimiter__";

        /// <summary>
        /// Null or empty input and any quote-if-needed label give QuoteIfNeededValue, and the label
        /// "Space" gives a single space. Anything else passes through unchanged, so a double-quote
        /// character stays a double quote.
        /// </summary>
        public static string NormalizeQuoteValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return QuoteIfNeededValue;
            }

            if (value == "Space")
            {
                return SpaceValue;
            }

            if (IsQuoteIfNeededLabel(value))
            {
                return QuoteIfNeededValue;
            }

            return value;
        }

        public static void SelectQuoteValue(ComboBox comboBox, string savedValue)
        {
            ConfigureQuoteComboBox(comboBox);

            var normalizedValue = NormalizeQuoteValue(savedValue);
            // Runs only when no tagged item matches. A saved value such as "|" gets a new item at
            // the end whose content and tag are both "|".
            SelectValue(comboBox, normalizedValue, () => new ComboBoxItem
            {
                Content = normalizedValue,
                Tag = normalizedValue
            });
        }

        public static string GetSelectedQuoteValue(ComboBox comboBox)
        {
            // Tries the selected item's Tag first, then SelectedValue, then the typed Text,
            // normalizing whichever is found.
            if (comboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                return NormalizeQuoteValue(tag);
            }

            if (comboBox.SelectedValue is string selectedValue)
            {
                return NormalizeQuoteValue(selectedValue);
            }

            return NormalizeQuoteValue(comboBox.Text);
        }

        public static void SelectDelimiterValue(ComboBox comboBox, string savedValue)
        {
            ConfigureDelimiterComboBox(comboBox);

            var normalizedValue = NormalizeDelimiterValue(savedValue);
            SelectValue(comboBox, normalizedValue, () => new ComboBoxItem
            {
                Content = DisplayDelimiter(normalizedValue),
                Tag = normalizedValue
            });
        }

        /// <summary>
        /// True only when the selected item carries the custom marker tag.
        /// </summary>
        public static bool IsCustomDelimiterSelected(ComboBox comboBox)
        {
            return comboBox.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && tag == CustomDelimiterValue;
        }

        public static void SelectCustomDelimiterValue(ComboBox comboBox, string delimiter)
        {
            // An empty custom delimiter falls back to selecting the comma.
            if (string.IsNullOrEmpty(delimiter))
            {
                SelectDelimiterValue(comboBox, ",");
                return;
            }

            ConfigureDelimiterComboBox(comboBox);
            // Unlike the other selections, an unmatched custom delimiter is inserted at index 0
            // instead of appended.
            SelectValue(comboBox, delimiter, () => new ComboBoxItem
            {
                Content = delimiter,
                Tag = delimiter
            }, insertAtStart: true);
        }

        public static string GetSelectedDelimiterValue(ComboBox comboBox)
        {
            // The marker is excluded at both steps. SelectedValue comes from Tag, so with the
            // Custom item selected it also holds the marker, and the lookup falls through to Text.
            if (comboBox.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && tag != CustomDelimiterValue)
            {
                return NormalizeDelimiterValue(tag);
            }

            if (comboBox.SelectedValue is string selectedValue && selectedValue != CustomDelimiterValue)
            {
                return NormalizeDelimiterValue(selectedValue);
            }

            return NormalizeDelimiterValue(comboBox.Text);
        }

        private static void ConfigureQuoteComboBox(ComboBox comboBox)
        {
            // Makes SelectedValue return the item's Tag, which the Get fallbacks read.
            comboBox.SelectedValuePath = "Tag";

            foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
            {
                var content = item.Content?.ToString() ?? "";
                switch (content)
                {
                    case "\"":
                        item.Tag = "\"";
                        break;
                    case "'":
                        item.Tag = "'";
                        break;
                    case "Space":
                        item.Tag = SpaceValue;
                        break;
                    // Items with any other label keep whatever Tag they already had.
                    default:
                        if (IsQuoteIfNeededLabel(content))
                        {
                            item.Tag = QuoteIfNeededValue;
                        }
                        break;
                }
            }
        }

        private static void ConfigureDelimiterComboBox(ComboBox comboBox)
        {
            comboBox.SelectedValuePath = "Tag";

            foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
            {
                var content = item.Content?.ToString() ?? "";
                switch (content)
                {
                    case ",":
                        item.Tag = ",";
                        break;
                    case ";":
                        item.Tag = ";";
                        break;
                    case "Tab":
                        item.Tag = TabDelimiterValue;
                        break;
                    // Any other non-empty label becomes its own delimiter tag. Items with empty
                    // content keep their existing Tag.
                    default:
                        if (IsCustomDelimiterLabel(content))
                        {
                            item.Tag = CustomDelimiterValue;
                        }
                        else if (!string.IsNullOrEmpty(content))
                        {
                            item.Tag = content;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The first item whose string Tag equals the value wins. Otherwise a new item is built and
        /// selected. Because that item's Tag is the value, a later call with the same value reuses
        /// it instead of adding a duplicate.
        /// </summary>
        private static void SelectValue(ComboBox comboBox, string value, Func<ComboBoxItem> createItem, bool insertAtStart = false)
        {
            foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is string tag && tag == value)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            var customItem = createItem();
            if (insertAtStart)
            {
                comboBox.Items.Insert(0, customItem);
            }
            else
            {
                comboBox.Items.Add(customItem);
            }
            comboBox.SelectedItem = customItem;
        }

        /// <summary>
        /// Null or empty gives a comma, and the label "Tab" gives a tab character. Saved "Tab"
        /// becomes "\t", and DisplayDelimiter turns it back into "Tab" for the item's content.
        /// </summary>
        private static string NormalizeDelimiterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return ",";
            }

            return value == "Tab" ? TabDelimiterValue : value;
        }

        private static string DisplayDelimiter(string value)
        {
            return value == TabDelimiterValue ? "Tab" : value;
        }

        private static bool IsQuoteIfNeededLabel(string value)
        {
            // Matches the fixed labels exactly, or the label for the current language from
            // Localizer.
            return LegacyQuoteIfNeededLabels.Contains(value)
                || value == Localizer.Localized("Quote_if_needed");
        }

        private static bool IsCustomDelimiterLabel(string value)
        {
            // Accepts both the raw resource key and its localized text.
            return value == "Custom_dots"
                || value == Localizer.Localized("Custom_dots");
        }

        /// <summary>
        /// Ordinal comparison, so matching is exact and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> LegacyQuoteIfNeededLabels = new HashSet<string>(StringComparer.Ordinal)
        {
            "Quote_if_needed",
            "Quote if needed",
            "Trích dẫn nếu cần thiết",
            "如有必要请引用",
            "必要に応じて引用符を付ける",
            "Mettre entre guillemets si nécessaire",
            "Bei Bedarf in Anführungszeichen setzen"
        };
    }
}
