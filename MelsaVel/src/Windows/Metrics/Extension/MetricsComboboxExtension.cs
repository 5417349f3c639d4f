/*
 * Helpers for selecting combo box entries and merging dictionaries. Both selectors scan the items
 * in order, select the first match, and fall back to the first item when nothing matches. They do
 * nothing when the list is empty.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Metrics.Extension
{
    public static class MetricsComboboxExtension
    {
        /// <summary>
        /// Only ComboBoxItem entries whose Content is a string are compared, with exact ordinal
        /// equality.
        /// </summary>
        public static void SelectContent(this ComboBox cbb, string value)
        {
            if (cbb.Items == null || cbb.Items.Count == 0)
            {
                return;
            }

            foreach (object obj in cbb.Items)
            {
                if(obj is not ComboBoxItem item)
                {
                    continue;
                }
                if(item.Content is not string c)
                {
                    continue;
                }

                if(c != value)
                {
                    continue;
                }
                cbb.SelectedItem = item;
                return;
            }
            cbb.SelectedIndex = 0;
        }

        public static void SelectDataContext(this ComboBox cbb, string value)
        {

            if (cbb.Items == null || cbb.Items.Count == 0)
            {
                return;
            }

            foreach (object obj in cbb.Items)
            {
                if (obj is not ComboBoxItem item)
                {
                    continue;
                }
                // The DataContext is compared through ToString, so a tag of 1 matches "1". An item
                // with no DataContext gives null and matches only a null value.
                string? d = item.DataContext?.ToString();
                if (d == value)
                {
                    cbb.SelectedItem = item;
                    return;
                }
            }
            cbb.SelectedIndex = 0;
        }
    }

    public static class MetricsDictionaryExtension
    {
        /// <summary>
        /// Changes origin in place and returns that same instance; when a key is in both
        /// dictionaries, the value from target wins.
        /// </summary>
        public static Dictionary<string, object> Merge(this Dictionary<string, object> origin, Dictionary<string, object> target)
        {
            Dictionary<string, object> output = origin;
            foreach (KeyValuePair<string, object> pair in target)
            {
                if (output.ContainsKey(pair.Key)) 
                {
                    output.Remove(pair.Key);
                }
                output.Add(pair.Key, pair.Value);
            }
            return output;
        }

    }
}
