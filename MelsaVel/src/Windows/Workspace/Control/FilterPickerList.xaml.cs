/*
 * Shows a list of filter choices in a transparent Popup below a TextBox. The list's text lines up
 * with the field's text, and its size follows its content. Show copies the rows, sizes them from
 * the field's font, attaches to the field's window (events plus a Win32 message hook) and calls
 * Place, which uses ContentWidth to size and offset the card. It then picks an initial selection
 * and opens the popup. Later window moves and resizes re-place the list. Clicks outside the field
 * close it through Close and Detach, while deactivation is passed to onDismiss and an item click
 * to onPick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    //------------------------------------------------------------------------------------
    // FilterPickerList floats below the quick-find field while the user is filtering a
    // column. It is hosted in a plain Popup anchored below the TextBox.
    //------------------------------------------------------------------------------------
    public partial class FilterPickerList : UserControl
    {
        /// <summary>
        /// Space for the shadow on every side of Card and ShadowCard. It is added twice to the
        /// control's size and taken off the horizontal offset, so the card's edge, not the
        /// shadow's, lands on the computed left.
        /// </summary>
        private const double ShadowMargin = 10;
        internal const double Leading = 15;
        private const double Trailing = 15;
        private const double Inset = 4;
        private const double MaximumHeight = 420;
        private const double MaximumWidth = 600;

        /// <summary>
        /// The popup holds this control as its child. StaysOpen is true, so outside clicks do not
        /// close it by themselves; the window handlers below decide that.
        /// </summary>
        private readonly Popup popup;
        private readonly Action<string> onPick;
        private readonly Action onDismiss;

        /// <summary>
        /// The field the list is attached to. When it differs from the field passed to Show, the
        /// window subscriptions are moved to the new field's window.
        /// </summary>
        private TextBox anchor;
        private Window window;
        private HwndSource windowSource;
        private double textOffset;

        /// <summary>
        /// Win32 mouse-down messages for the non-client area (title bar, borders), checked in
        /// WindowMessage.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int WM_NCRBUTTONDOWN = 0x00A4;
        private const int WM_NCMBUTTONDOWN = 0x00A7;

        private List<FilterPickerRow> rows = new List<FilterPickerRow>();
        private bool fillsField = true;

        internal FilterPickerList(Action<string> onPick, Action onDismiss)
        {
            InitializeComponent();
            this.onPick = onPick;
            this.onDismiss = onDismiss;
            ShadowCard.Margin = new Thickness(ShadowMargin);
            Card.Margin = new Thickness(ShadowMargin);

            popup = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.Bottom,
                StaysOpen = true,
                Focusable = false,
                PopupAnimation = PopupAnimation.None,
                Child = this,
            };
            // A preview handler sees the press before the ListBox selects anything, so
            // ListPreviewMouseLeftButtonDown can claim it.
            List.PreviewMouseLeftButtonDown += ListPreviewMouseLeftButtonDown;
        }

        internal bool IsOpen => popup.IsOpen;
        /// <summary>
        /// Null when nothing is selected or the selected row is not an item.
        /// </summary>
        internal string SelectedTitle =>
            List.SelectedItem is FilterPickerRow row && row.IsItem ? row.Title : null;

        internal void Show(IReadOnlyList<FilterPickerRow> newRows, string selecting,
            TextBox field, double textX, bool fillsField = true)
        {
            // Copies the list, but not the row objects: the Height and DetailFontSize set below
            // change the caller's rows.
            rows = newRows.ToList();
            FontFamily = field.FontFamily;
            FontSize = field.FontSize;
            // For example, FontSize 12.5 gives Math.Ceiling 13 plus 10, so 23 per row. Separators
            // are always 9.
            double rowHeight = Math.Ceiling(field.FontSize) + ShadowMargin;
            // Detail text is one unit smaller but never below 9: size 12 gives 11, size 9 stays 9.
            double detailSize = Math.Max(9, field.FontSize - 1);
            foreach (FilterPickerRow row in rows)
            {
                row.Height = row.Kind == FilterPickerRowKind.Separator ? 9 : rowHeight;
                row.DetailFontSize = detailSize;
            }

            // Repeated Show calls for the same field keep the existing subscriptions, so no
            // handler is added twice.
            if (anchor != field)
            {
                Detach();
                anchor = field;
                window = Window.GetWindow(field);
                if (window != null)
                {
                    window.Deactivated += WindowDeactivated;
                    window.LocationChanged += WindowMoved;
                    window.SizeChanged += WindowResized;
                    window.PreviewMouseDown += WindowMouseDown;
                    // The hook catches non-client clicks, which PreviewMouseDown does not report.
                    windowSource = PresentationSource.FromVisual(window) as HwndSource;
                    windowSource?.AddHook(WindowMessage);
                }
            }

            textOffset = textX;
            this.fillsField = fillsField;
            // Place reads textOffset, fillsField and rows, so all three are set before this call.
            Place();
            List.ItemsSource = rows;
            // Prefers the item whose title equals selecting, otherwise the first item. If there
            // are no items, index stays -1 and nothing is selected.
            int index = selecting == null
                ? -1
                : rows.FindIndex(row => row.IsItem && row.Title == selecting);
            if (index < 0)
                index = rows.FindIndex(row => row.IsItem);
            List.SelectedIndex = index;
            popup.PlacementTarget = field;
            popup.IsOpen = true;
            // Guarded because rows[-1] would throw.
            if (index >= 0)
                List.ScrollIntoView(rows[index]);
        }

        //--------------------------------------------------------------------------------
        // The list starts its own text padding (Leading) left of the field's text, so both
        // first letters fall on the same vertical line. It is at least as wide as the rest
        // of the field when it fills the field, and as wide as its content.
        //--------------------------------------------------------------------------------
        private void Place()
        {
            if (!(anchor is TextBox field)) return;
            // With textX 20, left is 5. With fillsField and a field 300 wide, the floor is 295. A
            // content width of 180 then yields 295, capped at 600 and at the work area width minus
            // 16.
            double left = textOffset - Leading;
            double available = SystemParameters.WorkArea.Width;
            double width = Math.Min(Math.Max(fillsField ? field.ActualWidth - left : 0, ContentWidth(field)), Math.Min(MaximumWidth, available - 16));
            width = Math.Round(width);
            // Five rows of 23 give 115 + 10 = 125, capped at 420.
            double height = Math.Min(rows.Sum(row => row.Height) + 8 + 2, MaximumHeight);

            // Each detail may take half the text area: a width of 295 gives (295 - 30) / 2 =
            // 132.5. It is never negative.
            double detailWidth = Math.Max(0, (width - Leading - Trailing) / 2);
            foreach (FilterPickerRow row in rows)
                row.DetailMaxWidth = detailWidth;

            Card.Width = width;
            Card.Height = height;
            ShadowCard.Width = width;
            ShadowCard.Height = height;
            Width = width + ShadowMargin * 2;
            Height = height + ShadowMargin * 2;
            // Offsets are relative to the field, the placement target. With Placement Bottom, the
            // -8 vertical offset plus the 10 shadow margin puts the card's top 2 below the field's
            // bottom.
            popup.HorizontalOffset = Math.Round(left) - ShadowMargin;
            popup.VerticalOffset = -8;
        }

        //--------------------------------------------------------------------------------
        // The widest row title, plus its detail description.
        //--------------------------------------------------------------------------------
        private double ContentWidth(TextBox field)
        {
            // Measures in the field's font, matching the FontFamily and FontSize copied in Show.
            Typeface typeface = new Typeface(field.FontFamily, field.FontStyle, field.FontWeight, field.FontStretch);
            double detailSize = Math.Max(9, field.FontSize - 1);
            double pixelsPerDip = VisualTreeHelper.GetDpi(field).PixelsPerDip;
            double Measure(string text, double size) =>
                new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace;

            double widest = 0;
            foreach (FilterPickerRow row in rows)
            {
                if (row.Kind == FilterPickerRowKind.Separator) continue;
                // A row with a detail adds the detail's width plus a 12-unit gap (4 + 8). Trailing
                // spaces count.
                double text = Measure(row.Title, field.FontSize);
                if (!string.IsNullOrEmpty(row.Detail))
                    text += Measure(row.Detail, detailSize) + 4 + 8;
                widest = Math.Max(widest, text);
            }
            // A widest row of 150.2 gives 151 + 15 + 15 + 16 = 197.
            return Math.Ceiling(widest) + Leading + Trailing + 16;
        }

        //--------------------------------------------------------------------------------
        // Keyboard navigation skips rows that are not items. The selection stays put when
        // no item lies in that direction.
        //--------------------------------------------------------------------------------
        internal void MoveSelection(int step)
        {
            // The do-while always moves at least one step and then skips non-items. From index 2,
            // with row 3 a separator and step 1, it lands on 4. With no selection (-1) and step 1,
            // it tries row 0 first.
            int index = List.SelectedIndex;
            do index += step;
            while (index >= 0 && index < rows.Count && !rows[index].IsItem);

            if (index >= 0 && index < rows.Count)
            {
                List.SelectedIndex = index;
                List.ScrollIntoView(rows[index]);
            }
        }

        internal void Close()
        {
            // Clearing anchor makes the next Show re-attach, even for the same field.
            Detach();
            anchor = null;
            popup.IsOpen = false;
            popup.PlacementTarget = null;
        }

        private void Detach()
        {
            if (window != null)
            {
                window.Deactivated -= WindowDeactivated;
                window.LocationChanged -= WindowMoved;
                window.SizeChanged -= WindowResized;
                window.PreviewMouseDown -= WindowMouseDown;
                window = null;
            }
            // Runs outside the window check. windowSource is only set while a window is attached.
            windowSource?.RemoveHook(WindowMessage);
            windowSource = null;
        }

        //--------------------------------------------------------------------------------
        // A click anywhere in the window outside the quick-find field closes the list.
        //--------------------------------------------------------------------------------
        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the field itself keeps the list open.
            if (anchor?.IsMouseOver == true) return;
            // Closes directly, without calling onDismiss.
            Close();
        }

        //--------------------------------------------------------------------------------
        // WM_NCLBUTTONDOWN / WM_NCRBUTTONDOWN / WM_NCMBUTTONDOWN mean a click on the
        // window's non-client area, which closes the list too.
        //--------------------------------------------------------------------------------
        private IntPtr WindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returns zero and leaves handled false, so the window still handles the message
            // (drag, resize, menu).
            if (msg == WM_NCLBUTTONDOWN || msg == WM_NCRBUTTONDOWN || msg == WM_NCMBUTTONDOWN)
                Close();
            return IntPtr.Zero;
        }

        /// <summary>
        /// Deactivation is reported to the owner through onDismiss instead of closing here.
        /// </summary>
        private void WindowDeactivated(object sender, EventArgs e) => onDismiss();

        private void Replace()
        {
            // Also guards the deferred call queued by WindowResized, which can run after the list
            // was closed.
            if (!popup.IsOpen) return;
            Place();
            // Nudging the offset makes the popup re-anchor itself below the field.
            double left = popup.HorizontalOffset;
            popup.HorizontalOffset = left + 1;
            popup.HorizontalOffset = left;
        }

        private void WindowMoved(object sender, EventArgs e) => Replace();

        //--------------------------------------------------------------------------------
        // Place again at once and once more after layout has settled.
        //--------------------------------------------------------------------------------
        private void WindowResized(object sender, SizeChangedEventArgs e)
        {
            Replace();
            // Loaded priority runs after the pending layout pass, when the field's new size and
            // position are known.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)Replace);
        }

        //--------------------------------------------------------------------------------
        // The clicked row is found from the event's original element.
        //--------------------------------------------------------------------------------
        private void ListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(e.OriginalSource is DependencyObject source)) return;
            // Presses outside an item container, such as on the scroll bar, fall through to the
            // ListBox's own handling.
            if (!(ItemsControl.ContainerFromElement(List, source) is ListBoxItem container)) return;

            // Handled even for separators and non-item rows, so clicking them never changes the
            // selection.
            e.Handled = true;
            int index = List.ItemContainerGenerator.IndexFromContainer(container);
            if (index < 0 || index >= rows.Count || !rows[index].IsItem) return;
            // Only reports the picked title; the list stays open unless the callback closes it.
            onPick(rows[index].Title);
        }
    }
}
