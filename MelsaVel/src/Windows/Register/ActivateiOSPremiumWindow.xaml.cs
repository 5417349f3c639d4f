/*
 * Makes a popover-like window that closes itself when it loses focus, unless it still has open
 * owned dialogs or listed child windows. Windows of this type form a chain through ParentWindow:
 * setting it moves the window between parents' Children lists. Closing then walks back up the
 * chain to an active parent that has no children left.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MelsaVel.Source.Windows.Register
{
    public partial class ActivateiOSPremiumWindow : Window
    {
        public readonly List<Window> Children = new List<Window>();
        private Window _ParentWindow = default;

        public ActivateiOSPremiumWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting null only detaches from the old parent; the Contains checks keep each child
        /// listed once, and a parent of any other window type keeps no list.
        /// </summary>
        public Window ParentWindow
        {
            get => _ParentWindow;
            set
            {
                if (_ParentWindow is ActivateiOSPremiumWindow currentParent)
                {
                    if (currentParent.Children.Contains(this))
                    {
                        currentParent.Children.Remove(this);
                    }
                }

                if (value is ActivateiOSPremiumWindow newParent)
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
            if (Children.Count == 0)
            {
                // The parent is cleared before closing so this window leaves its list; e.g. with B
                // opened from A, B deactivating closes B, A's list drops to empty, and an active A
                // then closes too.
                var parent = ParentWindow;
                ParentWindow = null;
                if (IsVisible)
                {
                    Close();
                }
                if (parent is ActivateiOSPremiumWindow p && p.IsActive)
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
        }

        private void OpeniOSAppStore(object sender, RoutedEventArgs e)
        {
            AppDelegate.OpenURL("https://melsavel.example/ios");
        }
    }
}
