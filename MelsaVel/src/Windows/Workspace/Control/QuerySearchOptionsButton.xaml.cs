/*
 * Opens a menu of three checkable search options (case, whole word, regular expression) when its
 * button is clicked. IsRowSearch decides whether the checked states come from RowSearchSettings or
 * from QuerySearchSettings, and which toggle each item calls. The menu is anchored under the
 * nearest TextBox ancestor, found by walking up the visual tree, or under the button if there is
 * none. When the menu closes, focus goes back to that field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Service;
namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class QuerySearchOptionsButton : UserControl
    {
        /// <summary>Whether the row-search menu ends with a tip about searching column content.</summary>
        public bool ShowsValueSearchTip { get; set; } = true;

        public QuerySearchOptionsButton()
        {
            InitializeComponent();
        }

        public bool IsRowSearch { get; set; }

        private void OptionsButtonClick(object sender, RoutedEventArgs e)
        {
            var field = FindField();
            // The menu lines up under the whole input field rather than the small button; the cast
            // lets the null fallback pick the button when no field encloses this control.
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, PlacementTarget = (UIElement)field ?? OptionsButton };
            if (IsRowSearch)
            {
                var options = RowSearchSettings.Options;
                // Row search items show no shortcut text, only the option name and its current
                // state.
                menu.Items.Add(Item("Match_case", null, options.MatchCase, RowSearchSettings.ToggleMatchCase));
                menu.Items.Add(Item("Match_whole_word_option", null, options.WholeWord, RowSearchSettings.ToggleWholeWord));
                menu.Items.Add(Item("Use_regular_expression", null, options.Regex, RowSearchSettings.ToggleRegex));
                // The tip is a disabled item, so it reads as text in the menu but cannot be
                // clicked.
                if (ShowsValueSearchTip)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(new MenuItem { Header = Localizer.Localized("Use_gt_to_search_column_content"), IsEnabled = false });
                }
            }
            else
            {
                var options = QuerySearchSettings.Options;
                // InputGestureText only displays the shortcut; it does not bind the key.
                menu.Items.Add(Item("Match_case", "Alt+C", options.MatchCase, QuerySearchSettings.ToggleMatchCase));
                menu.Items.Add(Item("Match_whole_word_option", "Alt+W", options.WholeWord, QuerySearchSettings.ToggleWholeWord));
                menu.Items.Add(Item("Use_regular_expression", "Alt+R", options.Regex, QuerySearchSettings.ToggleRegex));
            }
            // Focus is restored on close however the menu was dismissed; with no field found,
            // nothing is focused.
            menu.Closed += (_, _) => field?.Focus();
            menu.IsOpen = true;
        }

        private static MenuItem Item(string key, string shortcut, bool isChecked, System.Action toggle)
        {
            // The checked state is read when the menu opens, and a new menu is built on every
            // click, so it always shows the current settings.
            var item = new MenuItem { Header = Localizer.Localized(key), InputGestureText = shortcut, IsCheckable = true, IsChecked = isChecked };
            item.Click += (_, _) => toggle();
            return item;
        }

        private TextBox FindField()
        {
            DependencyObject item = this;
            // The walk starts at this control and climbs until it reaches a TextBox or runs past
            // the root, where GetParent returns null, so the result is null when no TextBox
            // encloses it.
            while (item != null && item is not TextBox)
                item = VisualTreeHelper.GetParent(item);
            return item as TextBox;
        }
    }
}
