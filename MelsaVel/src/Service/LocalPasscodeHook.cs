/*
 * Turning on the attached LocalPasscodeEndabled property for a window subscribes that window to
 * Loaded, Unloaded, Activated, GotFocus and template-change notifications. Loaded, and template
 * changes after load, look up the passcode overlay in the window template and cache it in
 * LocalPasscodeContainerProperty. Activated and GotFocus read that cache and move keyboard focus
 * to the passcode text box while the overlay is visible. Unloaded clears the cache and removes
 * every subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Keeps keyboard focus on the passcode box of each opted-in window while the app is locked.
    /// The template's LocalPasscodeContainer element is cached in an attached property on its
    /// window, and found again when the window takes a new template (a theme switch merges a new
    /// copy of LocalPasscodeWindowTemplate).
    /// </summary>
    public static class LocalPasscodeHook
    {
        /// <summary>
        /// Hash codes of windows already hooked. A false result from Add keeps a window from being
        /// subscribed twice when the property is set again.
        /// </summary>
        private static readonly HashSet<int> Controls = new HashSet<int>();
        public static readonly DependencyProperty LocalPasscodeContainerProperty = DependencyProperty.RegisterAttached("LocalPasscode", typeof(LocalPasscodeController), typeof(LocalPasscodeHook), new UIPropertyMetadata(null, LocalPasscodeContainerChanged));

        /// <summary>
        /// Observes changes to a window's Template property, which carry no routed event of their
        /// own.
        /// </summary>
        private static readonly DependencyPropertyDescriptor TemplateDescriptor = DependencyPropertyDescriptor.FromProperty(Control.TemplateProperty, typeof(Window));

        public static readonly DependencyProperty LocalPasscodeEndabledProperty = DependencyProperty.RegisterAttached("LocalPasscodeEndabled", typeof(bool), typeof(LocalPasscodeHook), new UIPropertyMetadata(false, LocalPasscodeEndabledChanged));

        public static LocalPasscodeController GetLocalPasscodeContainer(DependencyObject obj)
        {
            return (LocalPasscodeController)obj.GetValue(LocalPasscodeContainerProperty);
        }

        public static void SetLocalPasscodeContainer(DependencyObject obj, LocalPasscodeController value)
        {
            obj.SetValue(LocalPasscodeContainerProperty, value);
        }

        private static void LocalPasscodeContainerChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
        }

        public static bool GetLocalPasscodeEndabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(LocalPasscodeEndabledProperty);
        }

        public static void SetLocalPasscodeEndabled(DependencyObject obj, bool value)
        {
            obj.SetValue(LocalPasscodeEndabledProperty, value);
        }

        private static void LocalPasscodeEndabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            // Hooks only when the new value is true. WebViewWindow instances are excluded even
            // when opted in.
            if (d is Window w && !(d is WebViewWindow) && GetLocalPasscodeEndabled(d) && Controls.Add(w.GetHashCode()))
            {
                w.Loaded += WindowLoaded;
                w.Unloaded += WindowUnloaded;
                w.Activated += WindowActivated;
                w.GotFocus += WindowGotFocus;
                TemplateDescriptor.AddValueChanged(w, WindowTemplateChanged);
            }
        }

        private static void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is Window window)
            {
                // Clearing the cached overlay stops later focus handlers from acting on a
                // controller from a window that has left the tree.
                window.SetValue(LocalPasscodeContainerProperty, null);
                window.Loaded -= WindowLoaded;
                window.Unloaded -= WindowUnloaded;
                window.Activated -= WindowActivated;
                window.GotFocus -= WindowGotFocus;
                TemplateDescriptor.RemoveValueChanged(window, WindowTemplateChanged);
            }
        }

        private static void WindowGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is Window window)
            {
                var controller = window.GetValue(LocalPasscodeContainerProperty) as LocalPasscodeController;
                // Focus is only redirected while the overlay is visible. Focus() and
                // Keyboard.Focus are both called, so logical focus and keyboard focus land on the
                // passcode box.
                if (controller != null && controller.Visibility == Visibility.Visible)
                {
                    controller.PasscodeTb.Focus();
                    Keyboard.Focus(controller.PasscodeTb);
                }
            }
        }

        private static void WindowActivated(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                var controller = window.GetValue(LocalPasscodeContainerProperty) as LocalPasscodeController;
                if (controller != null && controller.Visibility == Visibility.Visible)
                {
                    controller.PasscodeTb.Focus();
                    Keyboard.Focus(controller.PasscodeTb);
                }
            }
        }

        /// <summary>
        /// A loaded window's new template holds a new overlay: once it is built, it is cached (and
        /// shown while locked) as on Loaded, so the lock reaches the overlay the window shows.
        /// </summary>
        private static void WindowTemplateChanged(object sender, EventArgs e)
        {
            // Deferring to Loaded priority lets the new template be applied and built before
            // FindName searches it.
            if (sender is Window window && window.IsLoaded)
                window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { window.ApplyTemplate(); WindowLoaded(window, null); }));
        }

        private static void WindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Window window && window.Template != null)
            {
                // Searches the template with the window as templated parent. A missing element, or
                // one that is not a LocalPasscodeController, leaves the cache unchanged.
                if (window.Template.FindName("LocalPasscodeContainer", window) is LocalPasscodeController controller)
                {
                    window.SetValue(LocalPasscodeContainerProperty, controller);
                    // The overlay is cached even while unlocked, so the focus handlers can use it
                    // once it is shown later. When already locked, it is shown and focused right
                    // away.
                    if (App.LocalPasscode.IsLocked)
                    {
                        controller.ShowPasscode();
                        controller.PasscodeTb.Focus();
                        Keyboard.Focus(controller.PasscodeTb);
                    }
                }
            }
        }
    }
}
