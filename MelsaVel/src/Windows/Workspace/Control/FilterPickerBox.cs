using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control {

    /// <summary>
    /// Carries <see cref="FilterPickerBox.Picked"/>: the title picked, and whether it was picked
    /// with the mouse rather than the keyboard.
    /// </summary>
    public sealed class FilterPickedEventArgs : EventArgs {
        internal FilterPickedEventArgs(string title, bool byMouse) {
            Title = title;
            ByMouse = byMouse;
        }
        public string Title { get; }
        public bool ByMouse { get; }
    }

    /// <summary>
    /// A text box with a popup list of the values it may take. Typing narrows the list, and
    /// picking from it sets <see cref="SelectedTitle"/>.
    /// </summary>
    public sealed class FilterPickerBox : TextBox {

        private FilterPickerList list;

        /// <summary>
        /// True when the list closed itself while open, so that it opens again when the box
        /// gets the keyboard back after its window was away.
        /// </summary>
        private bool reopensWhenActive;

        /// <summary>True when the keyboard focus was lost because the window went inactive.</summary>
        private bool lostWithWindow;

        /// <summary>
        /// True while <see cref="SetText"/> writes <see cref="TextBox.Text"/>, so that
        /// <see cref="OnTextChanged"/> does not reopen the list for that write.
        /// </summary>
        private bool isSettingText;

        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
            nameof(Items), typeof(IEnumerable), typeof(FilterPickerBox), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedTitleProperty = DependencyProperty.Register(
            nameof(SelectedTitle), typeof(string), typeof(FilterPickerBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                SelectedTitleChanged));

        /// <summary>
        /// What the popup can choose from: every string is an item, and any other entry stands
        /// for a separator between groups of items.
        /// </summary>
        public System.Collections.IEnumerable Items {
            get => (System.Collections.IEnumerable)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        public string SelectedTitle {
            get => (string)GetValue(SelectedTitleProperty) ?? string.Empty;
            set => SetValue(SelectedTitleProperty, value);
        }

        /// <summary>
        /// Raised when the user picks an item, and only then: typing a value that is not in the
        /// list changes nothing.
        /// </summary>
        public event EventHandler<FilterPickedEventArgs> Picked;

        /// <summary>
        /// Supplies a detail string for each value, by value.
        /// </summary>
        internal Func<string, string> DetailProvider { get; set; }

        /// <summary>
        /// Writes <see cref="SelectedTitleProperty"/> back to the <see cref="Text"/> it mirrors,
        /// unless the user is typing: a write from the binding must not retype their words.
        /// </summary>
        private static void SelectedTitleChanged(DependencyObject element,
                DependencyPropertyChangedEventArgs e) {
            var @this = (FilterPickerBox)element;
            // A write that arrives while the user is typing is applied only when the text still
            // equals the old value, so nothing has been typed over it yet.
            if (!@this.IsKeyboardFocusWithin || @this.Text == (e.OldValue as string ?? string.Empty)) {
                @this.SetText(e.NewValue as string ?? string.Empty);
            }
        }

        /// <summary>
        /// Sets <see cref="TextBox.Text"/> without narrowing or reopening the list.
        /// </summary>
        private void SetText(string text) {
            // The flag is cleared right after the assignment because the TextChanged handler runs
            // synchronously inside the setter.
            isSettingText = true;
            Text = text;
            isSettingText = false;
        }

        private IEnumerable<object> Entries => Items?.Cast<object>() ?? Enumerable.Empty<object>();
        /// <summary>
        /// Only the strings count as pickable values; separator entries never reach matching, exact
        /// lookups or picking.
        /// </summary>
        private List<string> ItemTitles => Entries.OfType<string>().ToList();

        public FilterPickerBox() {
            // Applying what the popup selects is itself a text edit, and undoing it would put
            // back what it replaced rather than what the user typed before picking.
            IsUndoEnabled = false;
            TextWrapping = TextWrapping.NoWrap;
            // The popup is not a child of this box in the visual tree, so an open list would
            // outlive the box.
            Unloaded += (_, _) => CloseList();
            // A box that is hidden takes its list down with it.
            IsVisibleChanged += (_, e) => {
                if (e.NewValue is bool visible && !visible) {
                    CloseList();
                }
            };
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
            if (!IsKeyboardFocusWithin) {
                // A click on an unfocused box only focuses it; getting the focus opens the list.
                e.Handled = true;
                Focus();
                return;
            }
            // The padding right of the text is the arrow's column: a click there toggles the list
            // rather than moving the caret into the blank.
            if (e.GetPosition(this).X >= ActualWidth - Padding.Right) {
                e.Handled = true;
                if (list?.IsOpen == true) {
                    CloseList();
                } else {
                    OpenList(string.Empty);
                }
                return;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) {
            base.OnGotKeyboardFocus(e);
            // Only the box itself counts, not a focus move into one of its children.
            if (e.NewFocus != this) return;
            if (lostWithWindow) {
                lostWithWindow = false;
                if (reopensWhenActive) {
                    reopensWhenActive = false;
                    // What was typed comes back as narrowing rather than as a replaced value.
                    var words = Text == SelectedTitle ? string.Empty : Text;
                    OpenList(words);
                }
                return;
            }
            // Tabbed into or clicked: the whole list opens with the value already set marked.
            SelectAll();
            OpenList(string.Empty);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) {
            base.OnLostKeyboardFocus(e);
            if (e.OldFocus != this) return;
            // Focus going nowhere may be the window deactivating, which is only known once the
            // window state has settled, so the decision is made a dispatch later.
            var window = Window.GetWindow(this);
            // Only a focus loss that lands nowhere inside a window might be a deactivation; a move
            // to another element ends editing at once.
            if (e.NewFocus == null && window != null) {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                    // By the time this runs the box may have been refocused, and then editing must
                    // go on.
                    if (IsKeyboardFocusWithin) return;
                    var settled = FocusManager.GetFocusedElement(FocusManager.GetFocusScope(this));
                    // The window is inactive while this box is still the focused element of its
                    // scope, so the focus will come back here when the window returns.
                    if (!window.IsActive && settled == this) {
                        // The box keeps the logical focus with its window, so the typed words
                        // stay for when the window comes back.
                        lostWithWindow = true;
                        CloseList();
                    } else {
                        EndEditing();
                    }
                }));
                return;
            }
            EndEditing();
        }

        private void EndEditing() {
            // Both flags are cleared so that a later focus gain counts as a fresh entry and not as
            // a return with the window.
            reopensWhenActive   = false;
            lostWithWindow = false;
            if (Text != SelectedTitle) {
                // A whole typed word is an exact value and picks at once; anything partial is
                // dropped.
                var typed = Text.Trim();
                // The match ignores case and surrounding spaces, so a typed " abc " picks an item
                // "ABC" and the item's own spelling is applied.
                var value = ItemTitles.FirstOrDefault(title =>
                    string.Equals(title, typed, StringComparison.OrdinalIgnoreCase));
                if (value != null) {
                    Pick(value, false);
                } else {
                    SetText(SelectedTitle);
                }
            }
            CloseList();
        }

        protected override void OnTextChanged(TextChangedEventArgs e) {
            base.OnTextChanged(e);
            // Typing narrows the list as it goes.
            if (!isSettingText && IsKeyboardFocused) OpenList(Text);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            switch (e.Key) {
            case Key.Down when Keyboard.Modifiers == ModifierKeys.None:
                if (list?.IsOpen == true) list.MoveSelection(+1);
                else OpenList(string.Empty);
                e.Handled = true;
                break;
            case Key.Up when Keyboard.Modifiers == ModifierKeys.None:
                if (list?.IsOpen == true) list.MoveSelection(-1);
                else OpenList(string.Empty);
                e.Handled = true;
                break;
            // Both pick and close the list, laying focus on the control after this one like
            // any other field, so every control is left by the same gesture.
            case Key.Return when Keyboard.Modifiers == ModifierKeys.None:
                PickAndMove(FocusNavigationDirection.Next);
                e.Handled = true;
                break;
            // Tab with other modifiers, such as Ctrl+Tab, goes on to the base handler.
            case Key.Tab when Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift:
                PickAndMove(Keyboard.Modifiers == ModifierKeys.Shift
                    ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next);
                e.Handled = true;
                break;
            // Escape with the list closed falls through to the base handler, leaving it to
            // enclosing handlers.
            case Key.Escape when list?.IsOpen == true:
                SetText(SelectedTitle);
                CloseList();
                // The restored value is selected so the next keystroke replaces it whole.
                SelectAll();
                e.Handled = true;
                break;
            default:
                base.OnPreviewKeyDown(e);
                break;
            }
        }

        internal void OpenFromKeyboard() {
            if (IsKeyboardFocused) {
                OpenList(string.Empty);
            } else {
                // Focus alone may set only the logical focus; Keyboard.Focus makes the keyboard
                // focus land, and OnGotKeyboardFocus then opens the list.
                Focus();
                Keyboard.Focus(this);
            }
        }

        /// <summary>
        /// The single route to a chosen value, whether it came from the list or from
        /// leaving the box with exactly that value typed: the text, the close, and the event.
        /// </summary>
        private void Pick(string title, bool byMouse) {
            // SelectedTitle is set before the text, so SelectedTitleChanged already writes the
            // same text and the SetText after it changes nothing.
            SelectedTitle = title;
            SetText(title);
            CloseList();
            // The event is raised after the list closes, so a handler that moves focus or reopens
            // the box sees it shut.
            Picked?.Invoke(this, new FilterPickedEventArgs(title, byMouse));
        }

        /// <summary>
        /// The value Enter and Tab would pick: the traversed row while the list is open,
        /// otherwise an exact value already in the text box.
        /// </summary>
        private string ItemToPick() {
            if (list?.IsOpen == true) {
                var selected = list.SelectedTitle;
                // A highlighted row equal to the current value is not a new pick, so the typed
                // text is checked instead.
                if (selected != null && selected != SelectedTitle) return selected;
            }
            var text = Text.Trim();
            // Text equal to the set value yields null, so PickAndMove restores the value rather
            // than raising Picked again.
            return text != SelectedTitle ? ItemTitles.FirstOrDefault(title =>
                    string.Equals(title, text, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        /// <summary>
        /// Picks the value <see cref="ItemToPick"/> returns, or restores the set value, then moves
        /// the focus on: the next control for Enter and Tab, the previous for Shift+Tab.
        /// </summary>
        private void PickAndMove(FocusNavigationDirection direction) {
            var value = ItemToPick();
            if (value != null) Pick(value, false);
            else { SetText(SelectedTitle); CloseList(); }
            MoveFocus(new TraversalRequest(direction));
        }

        private void OpenList(string narrowedBy) {
            // Any explicit open clears the pending reopen, so a later return with the window does
            // not open the list a second time.
            reopensWhenActive = false;
            // Not yet shown, or being closed: a position cannot be read off a window that has
            // no size yet.
            if (!IsVisible || Window.GetWindow(this) == null) return;
            // The list is made once and kept for the box's life; its dismiss callback records
            // whether it was open, so the list can reopen when the window comes back.
            list ??= new FilterPickerList(
                title => Pick(title, true),
                () => { if (list?.IsOpen == true) reopensWhenActive = true; CloseList(); });
            // Without narrowing, the value already set is marked in the list.
            list.Show(Rows(narrowedBy), narrowedBy.Length == 0 ? SelectedTitle : null, this,
                TextStartX(this, 0), true);
        }

        private void CloseList() {
            list?.Close();
        }

        /// <summary>
        /// The x of a character's start in its text box, so that a list lines up with the text
        /// rather than with the control's own edge.
        /// </summary>
        internal static double TextStartX(TextBox field, int index) {
            if (field.IsLoaded && field.Text.Length > 0) {
                var rect = field.GetRectFromCharacterIndex(Math.Min(index, field.Text.Length));
                // A caret rectangle outside the box, which happens when the text is scrolled, is
                // not used; the fallback is the inner left edge plus 2.
                if (!rect.IsEmpty && rect.X >= 0 && rect.X <= field.ActualWidth) return rect.X;
            }
            return field.BorderThickness.Left + field.Padding.Left + 2;
        }

        /// <summary>
        /// The popup's rows. Without narrowing, every item in order, with a separator for each
        /// run of non-string entries between items. Narrowing lists the matching items ranked
        /// by score, with an exact match on top, or a note when nothing matches.
        /// </summary>
        private List<FilterPickerRow> Rows(string text) {
            // Text made only of spaces counts as no narrowing and shows the full list.
            if (text.Trim().Length == 0) {
                var rows = new List<FilterPickerRow>();
                foreach (var entry in Entries) {
                    if (entry is string title) {
                        rows.Add(FilterPickerRow.Item(title, System.Array.Empty<QuerySearchRange>(),
                            DetailProvider?.Invoke(title)));
                    } else if (rows.Count > 0 && rows[rows.Count - 1].Kind != FilterPickerRowKind.Separator) {
                        rows.Add(FilterPickerRow.Separator());
                    }
                }
                // Only a trailing separator can remain, and it is removed, so the list never ends
                // on a divider.
                if (rows.Count > 0 && rows[rows.Count - 1].Kind == FilterPickerRowKind.Separator) {
                    rows.RemoveAt(rows.Count - 1);
                }
                return rows;
            }
            var items = FilterPickerMatching.Rank(ItemTitles, text, DetailProvider);
            if (items.Count == 0) {
                return new List<FilterPickerRow> { FilterPickerRow.Note(Localizer.Localized("Jump_no_results")) };
            }

            // A typed value that is itself an item ranks by its score; raising it to the top makes
            // the highlighted row the value Enter picks, without changing what else ranks where.
            var typed = text.Trim();
            var index = items.FindIndex(row => string.Equals(row.Title, typed, StringComparison.OrdinalIgnoreCase));
            // An index of 0 is already on top, and -1 means no exact match, so the order stays as
            // ranked.
            if (index > 0) {
                var exact = items[index];
                items.RemoveAt(index);
                items.Insert(0, exact);
            }
            return items;
        }
    }

    /// <summary>
    /// Narrowing a value list's items: scored and highlighted by <c>RegexFilter</c> with the
    /// search matching strategy of the settings, ordered by score and then by position.
    /// </summary>
    internal static class FilterPickerMatching {

        internal static List<FilterPickerRow> Rank(IReadOnlyList<string> titles, string text,
                Func<string, string> detail) {
            var strategy = AppDelegate.AppSetting.SearchMatchingStategy;
            var scored = new List<(double score, int index, string title)>();
            // Order ties fall back to the position in the input, keeping the order stable: two
            // items scoring 3 keep their original order.
            for (var index = 0; index < titles.Count; index++) {
                var score = RegexFilter.Score(titles[index], text, strategy);
                // A score of 0 or less means no match, and that item is dropped.
                if (score > 0) scored.Add((score, index, titles[index]));
            }
            return scored.OrderByDescending(item => item.score).ThenBy(item => item.index)
                .Select(item => FilterPickerRow.Item(item.title,
                    RegexFilter.Highlights(item.title, text, strategy), detail?.Invoke(item.title))).ToList();
        }
    }

    /// <summary>
    /// Completing the word before the caret of a text box to one of a set of known values,
    /// offered in a popup list; the chosen completion replaces the word.
    /// </summary>
    internal sealed class FilterValueCompletions {

        private readonly TextBox field;
        private readonly FilterPickerList list;
        // Where the word being completed starts.
        private int wordStart;

        internal FilterValueCompletions(TextBox field) {
            this.field = field;
            list = new FilterPickerList(Complete, Close);
        }

        internal bool IsOpen => list.IsOpen;

        private static bool IsWordCharacter(char character) =>
            char.IsLetterOrDigit(character) || character == '_' || character == '$';

        /// <summary>
        /// Opens, narrows or closes the list for where the field's caret stands: the candidates
        /// are narrowed by the word before the caret, leaving out the word itself.
        /// </summary>
        internal void Update(IReadOnlyList<string> words, Func<string, string> detail) {
            if (!field.IsKeyboardFocused || words.Count == 0 || field.SelectionLength > 0) {
                Close();
                return;
            }
            var text = field.Text;
            var caret = Math.Min(field.CaretIndex, text.Length);
            var start = caret;
            while (start > 0 && IsWordCharacter(text[start - 1])) start--;
            var word = text.Substring(start, caret - start);
            if (word.Length == 0) {
                Close();
                return;
            }
            var rows = FilterPickerMatching.Rank(words.Where(candidate =>
                !string.Equals(candidate, word, StringComparison.OrdinalIgnoreCase)).ToList(), word, detail);
            if (rows.Count == 0) {
                Close();
                return;
            }
            // Kept for Complete, which replaces the text from here to the caret at the time of
            // picking.
            wordStart = start;
            // Opening under the word being completed, so the list reads as the completions of
            // that word rather than as a menu of the box.
            list.Show(rows, null, field, FilterPickerBox.TextStartX(field, start), false);
        }

        /// <summary>Down, Up, Enter, Tab and Escape move and pick/close the open list.</summary>
        internal bool HandleKey(KeyEventArgs e) {
            if (!list.IsOpen) return false;
            switch (e.Key) {
            case Key.Down when Keyboard.Modifiers == ModifierKeys.None:
                list.MoveSelection(+1);
                return true;
            case Key.Up when Keyboard.Modifiers == ModifierKeys.None:
                list.MoveSelection(-1);
                return true;
            case Key.Enter when Keyboard.Modifiers == ModifierKeys.None:
            case Key.Tab when Keyboard.Modifiers == ModifierKeys.None:
                var selected = list.SelectedTitle;
                if (selected != null) {
                    Complete(selected);
                    return true;
                }
                // Nothing highlighted: the typed word stays, and the key goes on to the field.
                Close();
                return false;
            case Key.Escape:
                // Only the list is taken down; the field keeps what was typed.
                Close();
                return true;
            // These are the same keys with modifiers, or navigation keys, which the field still
            // gets.
            case Key.Down:
            case Key.Up:
            case Key.Enter:
            case Key.Tab:
            case Key.PageUp:
            case Key.PageDown:
            case Key.End:
            case Key.Home:
            case Key.Left:
            case Key.Right:
                // Moving on leaves the word: what it turns out to be then is not what was
                // narrowed down here.
                Close();
                return false;
            default:
                return false;
            }
        }

        private void Complete(string word) {
            Close();
            var start = Math.Min(field.CaretIndex, field.Text.Length);
            // If the caret has moved before the word's start, the recorded span no longer exists
            // and nothing is replaced.
            if (wordStart > start) return;
            // One edit for the whole replacement, with the caret after the completed word.
            field.Select(wordStart, start - wordStart);
            // Setting SelectedText replaces the selected span, so the word is swapped in a single
            // edit.
            field.SelectedText = word;
            field.Select(wordStart + word.Length, 0);
        }

        internal void Close() {
            list.Close();
        }
    }
}
