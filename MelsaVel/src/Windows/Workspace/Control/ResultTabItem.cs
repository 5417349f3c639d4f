/*
 * A tab item whose header is a QueryResultTabHeader, with a pin button shown only while the tab is
 * pinned or the pointer is over the header. OnApplyTemplate hooks mouse enter and leave on the
 * template's HeaderRoot element, or on the header's own container when the template has none. Each
 * handler records the hover state and then refreshes the button. MakePinned toggles the pin state,
 * and CleanUp detaches the mouse handlers.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    class ResultTabItem : TabItem
    {
        public readonly QueryResultTabHeader ItemHeader = new();

        public ResultTabItem()
        {
            // Resource references, unlike fixed values, pick up later changes to these brushes.
            SetResourceReference(BackgroundProperty, "ControlColorBrush");
            SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
            Header = ItemHeader;
        }

        private FrameworkElement? _headerRoot;
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // A template can be applied more than once, so the old root is unhooked first to avoid
            // double handlers.
            if (_headerRoot != null)
            {
                _headerRoot.MouseEnter -= ItemHeaderMouseEnter;
                _headerRoot.MouseLeave -= ItemHeaderMouseLeave;
            }

            _headerRoot = Template?.FindName("HeaderRoot", this) as FrameworkElement
                ?? ItemHeader.HeaderContainer;

            _headerRoot.MouseEnter += ItemHeaderMouseEnter;
            _headerRoot.MouseLeave += ItemHeaderMouseLeave;

            // Syncs the button with the current state right after the new root is hooked.
            UpdatePinButton();
        }

        private bool IsHeaderMouseOver;
        private void ItemHeaderMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.IsHeaderMouseOver = false;
            UpdatePinButton();
        }

        private void ItemHeaderMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.IsHeaderMouseOver = true;
            UpdatePinButton();
        }

        public virtual void CleanUp()
        {
            if (_headerRoot != null)
            {
                _headerRoot.MouseEnter -= ItemHeaderMouseEnter;
                _headerRoot.MouseLeave -= ItemHeaderMouseLeave;
                // Cleared so a later OnApplyTemplate does not try to unhook it a second time.
                _headerRoot = null;
            }
        }

        public virtual void SetHeader(string text)
        {
            ItemHeader.Title.Text = text;
        }

        /// <summary>
        /// Assigning this directly does not update the pin button; MakePinned does both.
        /// </summary>
        public virtual bool IsPinned { get; set; } = false;
        public virtual void MakePinned(object sender, RoutedEventArgs e)
        {
            // Toggles regardless of sender, so any routed event wired here flips the state.
            this.IsPinned = !this.IsPinned;
            UpdatePinButton();
        }

        private void UpdatePinButton()
        {
            // Pinned false with hover true gives Visible; both false gives Collapsed, which frees
            // its layout space.
            if (this.IsPinned || this.IsHeaderMouseOver)
            {
                ItemHeader.PinButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ItemHeader.PinButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
