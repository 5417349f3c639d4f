/*
 * A trial popover that closes itself on focus loss or Escape, using the same ParentWindow and
 * Children chain as the other popovers here, and reports which button closed it. The Activate and
 * Purchase buttons record a next action and close; after a short delay the matching event is
 * raised on the UI thread. Closing any other way leaves the action at None, so no event fires.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Register
{
    public partial class LicenseTrialPopover : Window
    {
        public readonly List<Window> Children = new List<Window>();
        private Window _ParentWindow = default;

        public event RoutedEventHandler OnActivate;
        public event RoutedEventHandler OnPurchase;

        private TrialNextAction NextAction = TrialNextAction.None;

        public LicenseTrialPopover()
        {
            InitializeComponent();
        }


        private enum TrialNextAction
        {
            Activate,
            Purchase,
            None,
        }


        /// <summary>
        /// Moving to a new parent removes this window from the old parent's Children first; the
        /// Contains checks keep entries unique.
        /// </summary>
        public Window ParentWindow
        {
            get => _ParentWindow;
            set
            {
                if (_ParentWindow is LicenseTrialPopover currentParent)
                {
                    if (currentParent.Children.Contains(this))
                    {
                        currentParent.Children.Remove(this);
                    }
                }

                if (value is LicenseTrialPopover newParent)
                {
                    if (!newParent.Children.Contains(this))
                    {
                        newParent.Children.Add(this);
                    }
                }
                _ParentWindow = value;
            }
        }

        public void CloseIfNeeded()
        {
            // If has child dialog opening, don't close
            if (OwnedWindows.Count > 0)
            {
                return;
            }
            // Clearing ParentWindow before Close drops this window from its parent's list, so an
            // active parent closing in turn sees no children.
            if (Children.Count == 0)
            {
                var parent = ParentWindow;
                ParentWindow = null;
                if (IsVisible)
                {
                    Close();
                }
                if (parent is LicenseTrialPopover p && p.IsActive)
                {
                    p.CloseIfNeeded();
                }
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            CloseIfNeeded();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Handlers run at least 300 ms after the close, with null sender and args; the
            // continuation is not tied to the UI thread, so Dispatcher.Invoke is needed before
            // raising the events.
            Task.Delay(300).ContinueWith(_ =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                    switch (NextAction)
                    {
                        case TrialNextAction.Activate:
                            OnActivate?.Invoke(null, null);
                            break;
                        case TrialNextAction.Purchase:
                            OnPurchase?.Invoke(null, null);
                            break;
                    }
                });
            });

        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            // Escape goes through CloseIfNeeded, so it is ignored while owned dialogs or child
            // popovers are open.
            if (sender == this && e.Key == Key.Escape)
            {
                CloseIfNeeded();
            }
        }

        private void ActivateClicked(object sender, RoutedEventArgs e)
        {
            NextAction = TrialNextAction.Activate;
            Close();
        }

        private void PurchaseClicked(object sender, RoutedEventArgs e)
        {
            NextAction = TrialNextAction.Purchase;
            Close();
        }
    }
}
