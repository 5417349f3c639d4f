/*
 * Provides a search box, built in code, that filters a bound list of names as the user types and
 * shows up to 12 matches in a dropdown below it. Each text change calls UpdateSuggestions, which
 * refills the _suggestions collection that the list box displays. Arrow keys move the list
 * selection, which raises SelectionPreviewRequested. Enter or a click commits through
 * CommitSearch, which writes the chosen text back into the box and raises SearchRequested. The
 * _isUpdatingText flag keeps that write-back from running the filter again and reopening the
 * popup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// Carries the query string for both the preview event and the commit event.
    /// </summary>
    public sealed class DiagramSearchEventArgs : EventArgs
    {
        public string Query { get; }

        public DiagramSearchEventArgs(string query)
        {
            Query = query;
        }
    }

    public sealed class DiagramSearchBox : UserControl
    {
        /// <summary>
        /// Used by Take in UpdateSuggestions, so at most 12 rows ever appear in the dropdown.
        /// </summary>
        private const int MaximumSuggestions = 12;
        /// <summary>
        /// Setting a new source calls ItemsSourceChanged, which re-runs the filter against the
        /// current text.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(IEnumerable<string>),
            typeof(DiagramSearchBox),
            new PropertyMetadata(null, ItemsSourceChanged));
        private readonly Border _host = new Border();
        private readonly Image _searchIcon = new Image();
        private readonly TextBox _textBox = new TextBox();
        private readonly TextBlock _placeholder = new TextBlock();
        private readonly Popup _popup = new Popup();
        private readonly ListBox _listBox = new ListBox();
        private readonly ObservableCollection<string> _suggestions = new ObservableCollection<string>();
        /// <summary>
        /// True only inside CommitSearch while the text is being assigned; the TextChanged handler
        /// checks it and skips UpdateSuggestions.
        /// </summary>
        private bool _isUpdatingText;

        public event EventHandler<DiagramSearchEventArgs> SearchRequested;
        /// <summary>
        /// Raised whenever the list selection becomes a string, including the automatic selection
        /// of the first match in UpdateSuggestions, so it can fire without any key press.
        /// </summary>
        public event EventHandler<DiagramSearchEventArgs> SelectionPreviewRequested;

        public IEnumerable<string> ItemsSource
        {
            get { return (IEnumerable<string>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DiagramSearchBox()
        {
            BuildView();
            // Keeps the dropdown as wide as the control whenever the control is resized.
            SizeChanged += delegate
            {
                _popup.Width = ActualWidth;
            };
        }

        /// <summary>
        /// Calls both Focus and Keyboard.Focus, then selects all the text so that the next
        /// keystroke replaces the old query.
        /// </summary>
        public void FocusSearch()
        {
            _textBox.Focus();
            Keyboard.Focus(_textBox);
            _textBox.SelectAll();
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiagramSearchBox searchBox = d as DiagramSearchBox;
            if (searchBox != null)
            {
                searchBox.UpdateSuggestions();
            }
        }

        private void BuildView()
        {
            _host.BorderThickness = new Thickness(1);
            _host.CornerRadius = new CornerRadius(19);
            _host.VerticalAlignment = VerticalAlignment.Stretch;
            _host.SnapsToDevicePixels = true;
            // Brushes are bound as resource references, so a change in the theme resources updates
            // them at runtime.
            _host.SetResourceReference(Border.BackgroundProperty, "TextBoxBackground");
            _host.SetResourceReference(Border.BorderBrushProperty, "ButtonBorderBrush");

            _searchIcon.Width = 15;
            _searchIcon.Height = 15;
            _searchIcon.Margin = new Thickness(13, 0, 0, 0);
            _searchIcon.VerticalAlignment = VerticalAlignment.Center;
            _searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
            _searchIcon.IsHitTestVisible = false;
            _searchIcon.Opacity = 0.72;
            _searchIcon.SetResourceReference(Image.SourceProperty, "MagnifyIcon");

            _textBox.BorderThickness = new Thickness(0);
            _textBox.Background = Brushes.Transparent;
            // The left padding of 34 clears the icon, which ends at 13 + 15 = 28. The placeholder
            // uses the same margin so that hint text and typed text line up.
            _textBox.Padding = new Thickness(34, 0, 14, 0);
            _textBox.VerticalContentAlignment = VerticalAlignment.Center;
            _textBox.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
            _textBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "ControlForegroundColorBrush");
            // The placeholder is updated even during a commit; only the filtering is skipped while
            // _isUpdatingText is set.
            _textBox.TextChanged += delegate
            {
                UpdatePlaceholderVisibility();
                if (_isUpdatingText)
                {
                    return;
                }

                UpdateSuggestions();
            };
            _textBox.PreviewKeyDown += TextBoxPreviewKeyDown;
            // Closes the popup on focus loss unless focus moved into the popup itself, such as the
            // list box, so keyboard use of the list keeps it open.
            _textBox.LostKeyboardFocus += delegate
            {
                UpdatePlaceholderVisibility();
                if (!_popup.IsKeyboardFocusWithin)
                {
                    _popup.IsOpen = false;
                }
            };
            _textBox.GotKeyboardFocus += delegate
            {
                UpdatePlaceholderVisibility();
            };

            _placeholder.Margin = new Thickness(34, 0, 14, 0);
            _placeholder.VerticalAlignment = VerticalAlignment.Center;
            _placeholder.IsHitTestVisible = false;
            _placeholder.SetResourceReference(TextBlock.TextProperty, "Diagram_Search_tables");
            _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

            // The list is bound to the observable collection, so each Clear and Add in
            // UpdateSuggestions shows up in the list directly.
            _listBox.ItemsSource = _suggestions;
            _listBox.MaxHeight = 240;
            _listBox.BorderThickness = new Thickness(0);
            _listBox.Padding = new Thickness(4);
            _listBox.SetResourceReference(Control.BackgroundProperty, "ComboBoxPopupBackgroundBrush");
            _listBox.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
            _listBox.ItemContainerStyle = BuildSuggestionItemStyle();
            _listBox.SelectionChanged += delegate
            {
                PreviewSelection();
            };
            // A click first selects the item, which raises a preview, and then this mouse-up
            // commits it.
            _listBox.MouseLeftButtonUp += delegate
            {
                CommitSelection();
            };
            _listBox.PreviewKeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.Key == Key.Return)
                {
                    CommitSelection();
                    args.Handled = true;
                }
            };

            Border popupBorder = new Border
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = _listBox
            };
            popupBorder.SetResourceReference(Border.BackgroundProperty, "ComboBoxPopupBackgroundBrush");
            popupBorder.SetResourceReference(Border.BorderBrushProperty, "ComboBoxPopupBorderBrush");

            // Lets the rounded 8-pixel corners of popupBorder show instead of square edges.
            _popup.AllowsTransparency = true;
            _popup.Placement = PlacementMode.Bottom;
            _popup.PlacementTarget = _host;
            // With StaysOpen false, a click outside the popup closes it.
            _popup.StaysOpen = false;
            _popup.Child = popupBorder;

            Grid root = new Grid();
            Grid textLayer = new Grid();
            // Later children draw on top; the placeholder and icon are not hit-testable, so clicks
            // on them reach the text box beneath.
            textLayer.Children.Add(_textBox);
            textLayer.Children.Add(_placeholder);
            textLayer.Children.Add(_searchIcon);
            _host.Child = textLayer;
            root.Children.Add(_host);
            root.Children.Add(_popup);
            Content = root;
            // Sets the placeholder state for the initial empty text.
            UpdatePlaceholderVisibility();
        }

        /// <summary>
        /// Uses DynamicResourceExtension in setters so that item brushes follow theme resources at
        /// runtime.
        /// </summary>
        private static Style BuildSuggestionItemStyle()
        {
            Style style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("CommonTextBrush")));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 5, 10, 5)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

            Trigger selected = new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value = true
            };
            selected.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("ComboBoxItemSelectedBackgroundBrush")));
            style.Triggers.Add(selected);

            // This trigger is added after the selected trigger, so a hovered item that is also
            // selected takes the highlight brush.
            Trigger hover = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("ComboBoxItemHighlightedBackgroundBrush")));
            style.Triggers.Add(hover);

            return style;
        }

        /// <summary>
        /// All four keys are marked handled so the text box does not act on them as well, for
        /// example by moving the caret on Up or Down; any other key passes through unchanged.
        /// </summary>
        private void TextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // Enter commits the highlighted suggestion only while the popup is open;
                    // otherwise it searches the raw, untrimmed text, even when that text is empty.
                    if (_popup.IsOpen && _listBox.SelectedItem is string)
                    {
                        CommitSelection();
                    }
                    else
                    {
                        CommitSearch(_textBox.Text);
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    _popup.IsOpen = false;
                    e.Handled = true;
                    break;
                case Key.Down:
                    MoveSelection(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveSelection(-1);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// The collection is cleared first, so an empty query or a null source leaves no stale
        /// rows. Matches are non-blank items that contain the trimmed query, ignoring case;
        /// duplicates are removed as DiagramIdentity.Comparer judges them. Items are ordered by
        /// where the match starts, then alphabetically ignoring case. For "ord", "orders" (index 0)
        /// comes before "customer_orders" (index 9).
        /// </summary>
        private void UpdateSuggestions()
        {
            _suggestions.Clear();
            string query = _textBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(query) || ItemsSource == null)
            {
                _popup.IsOpen = false;
                return;
            }

            IEnumerable<string> matches = ItemsSource
                .Where(delegate(string item)
                {
                    return !string.IsNullOrWhiteSpace(item)
                        && item.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                })
                .Distinct(DiagramIdentity.Comparer)
                .OrderBy(delegate(string item)
                {
                    return item.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                })
                .ThenBy(delegate(string item)
                {
                    return item;
                }, StringComparer.OrdinalIgnoreCase)
                .Take(MaximumSuggestions);

            foreach (string match in matches)
            {
                _suggestions.Add(match);
            }

            if (_suggestions.Count == 0)
            {
                _popup.IsOpen = false;
                return;
            }

            // Preselects the best match so that Enter commits it; this also raises
            // SelectionPreviewRequested.
            _listBox.SelectedIndex = 0;
            _popup.Width = ActualWidth;
            // Opens the popup only when the text box holds focus, so a source change while the
            // user is elsewhere does not pop it open.
            _popup.IsOpen = _textBox.IsKeyboardFocusWithin;
        }

        private void MoveSelection(int direction)
        {
            // After Escape has closed the popup, this refills the suggestions and selects the
            // first one before the move is applied.
            if (!_popup.IsOpen)
            {
                UpdateSuggestions();
            }

            if (_suggestions.Count == 0)
            {
                return;
            }

            int index = _listBox.SelectedIndex;
            if (index < 0)
            {
                index = 0;
            }
            else
            {
                // The selection wraps at both ends. With 5 items, Down from index 4 gives
                // (4+1+5)%5 = 0, and Up from index 0 gives (0-1+5)%5 = 4.
                index = (index + direction + _suggestions.Count) % _suggestions.Count;
            }

            _listBox.SelectedIndex = index;
            _listBox.ScrollIntoView(_listBox.SelectedItem);
            // Unlike UpdateSuggestions, this opens the popup without checking focus.
            _popup.IsOpen = true;
        }

        private void CommitSelection()
        {
            // A null or non-string selection commits nothing.
            string query = _listBox.SelectedItem as string;
            if (query == null)
            {
                return;
            }

            CommitSearch(query);
        }

        private void CommitSearch(string query)
        {
            // The flag is set around the assignment so that the TextChanged handler skips
            // filtering, and the popup stays closed after a commit.
            _isUpdatingText = true;
            _textBox.Text = query;
            // Moves the caret to the end so that further typing appends to the committed name.
            _textBox.CaretIndex = _textBox.Text.Length;
            _isUpdatingText = false;
            UpdatePlaceholderVisibility();
            _popup.IsOpen = false;
            SearchRequested?.Invoke(this, new DiagramSearchEventArgs(query));
        }

        private void PreviewSelection()
        {
            string query = _listBox.SelectedItem as string;
            if (query == null)
            {
                return;
            }

            SelectionPreviewRequested?.Invoke(this, new DiagramSearchEventArgs(query));
        }

        private void UpdatePlaceholderVisibility()
        {
            // Text made only of whitespace counts as empty, so the hint stays visible.
            _placeholder.Visibility = string.IsNullOrWhiteSpace(_textBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
