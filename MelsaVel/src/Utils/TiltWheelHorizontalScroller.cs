/*
 * Adds an attached property that makes a control scroll horizontally when the mouse wheel is
 * tilted. Setting it true subscribes a mouse-enter handler whose delegate is kept in a private
 * attached property, so repeated true values do not subscribe twice. On each mouse enter, a helper
 * is created for the control's ScrollViewer (the control itself or one found beneath it) and
 * hooked into the window's message loop. The helper removes itself on mouse leave, on unload, or
 * when the property is set false, and ActiveHelperProperty holds at most one helper per control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace MelsaVel.Source.Utils;

public static class TiltWheelHorizontalScroller
{
    private static readonly DependencyProperty MouseEnterHandlerProperty = DependencyProperty.RegisterAttached("MouseEnterHandler", typeof(MouseEventHandler), typeof(TiltWheelHorizontalScroller));
    private static readonly DependencyProperty ActiveHelperProperty = DependencyProperty.RegisterAttached("ActiveHelper", typeof(TiltWheelMouseScrollHelper), typeof(TiltWheelHorizontalScroller));

    public static readonly DependencyProperty EnableTiltWheelScrollProperty = DependencyProperty.RegisterAttached("EnableTiltWheelScroll", typeof(bool), typeof(TiltWheelHorizontalScroller),
        new UIPropertyMetadata(false, OnHorizontalMouseWheelScrollingEnabledChanged));

    public static bool GetEnableTiltWheelScroll(DependencyObject obj)
    {
        return (bool)obj.GetValue(EnableTiltWheelScrollProperty);
    }

    public static void SetEnableTiltWheelScroll(DependencyObject obj, bool value)
    {
        obj.SetValue(EnableTiltWheelScrollProperty, value);
    }

    private static void OnHorizontalMouseWheelScrollingEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
    {
        if (d is not Control control)
        {
            return;
        }

        var param = control.GetValue(MouseEnterHandlerProperty) as MouseEventHandler;

        if ((bool)args.NewValue)
        {
            if (param == null)
            {
                MouseEventHandler handler = ControlMouseEnter;
                control.SetValue(MouseEnterHandlerProperty, handler);
                control.MouseEnter += handler;
            }
        }
        else
        {
            if (param != null)
            {
                control.MouseEnter -= param;
                control.ClearValue(MouseEnterHandlerProperty);
            }

            // Turning the feature off also tears down a helper that is still hooked, so no tilt
            // messages are handled after that.
            if (control.GetValue(ActiveHelperProperty) is TiltWheelMouseScrollHelper helper)
            {
                helper.Dispose();
            }
        }
    }

    private static void ControlMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not Control control)
            return;

        // The previous helper is disposed first so only one hook per control stays attached.
        if (control.GetValue(ActiveHelperProperty) is TiltWheelMouseScrollHelper helper)
        {
            helper.Dispose();
        }

        if (control is not ScrollViewer scrollViewer)
        {
            scrollViewer = control.VisualDownwardSearch<ScrollViewer>();
        }

        // Without a ScrollViewer no helper is created, and any stale value is cleared.
        if (scrollViewer == null)
        {
            control.ClearValue(ActiveHelperProperty);
        }
        else
        {
            control.SetValue(ActiveHelperProperty, new TiltWheelMouseScrollHelper(scrollViewer, control));
        }
    }

    public sealed class TiltWheelMouseScrollHelper : IDisposable
    {
        private ScrollViewer? ScrollViewer { get; set; }
        private HwndSource? HwndSource { get; set; }
        private DependencyObject? Owner { get; set; }
        private bool IsDisposed;

        /// <summary>
        /// Horizontal offset change per tilt message, applied in the direction of the delta
        /// regardless of its magnitude.
        /// </summary>
        const int ScrollFactor = 60;

        // https://learn.microsoft.com/en-us/windows/win32/menurc/wm-mousehwheel
        private const int WM_MOUSEHWEEL = 0x020E;

        /// <summary>
        /// Kept as one delegate instance so RemoveHook in Dispose removes exactly the delegate that
        /// AddHook added.
        /// </summary>
        private HwndSourceHook Hook { get; }

        public TiltWheelMouseScrollHelper(ScrollViewer scrollViewer, DependencyObject d)
        {
            ScrollViewer = scrollViewer;
            Owner = d;
            // HwndSource is null when the element is not shown in a window; then no hook is added
            // and Dispose has nothing to remove.
            HwndSource = PresentationSource.FromDependencyObject(d) as HwndSource;
            Hook = WindowProc;
            HwndSource?.AddHook(Hook);
            scrollViewer.MouseLeave += ScrollViewMouseLeave;
            scrollViewer.Unloaded += ScrollViewerUnloaded;
        }

        private void ScrollViewMouseLeave(object sender, MouseEventArgs e)
        {
            Dispose();
        }

        private void ScrollViewerUnloaded(object sender, RoutedEventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Idempotent, because mouse leave, unload, a new mouse enter and disabling may all call
        /// it. The owner's ActiveHelper is cleared only if it still points to this instance, so a
        /// newer helper is left in place.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
                return;

            IsDisposed = true;

            if (ScrollViewer != null)
            {
                ScrollViewer.MouseLeave -= ScrollViewMouseLeave;
                ScrollViewer.Unloaded -= ScrollViewerUnloaded;
            }

            HwndSource?.RemoveHook(Hook);
            var owner = Owner;
            Owner = null;

            if (owner?.GetValue(ActiveHelperProperty) == this)
            {
                owner.ClearValue(ActiveHelperProperty);
            }

            ScrollViewer = null;
            HwndSource = null;
        }

        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x0018 && !handled) //WM_SHOWWINDOW
                handled = true;

            // Marking the message handled stops further processing of it once the offset has been
            // changed.
            if (msg == WM_MOUSEHWEEL)
            {
                Scroll(wParam);
                handled = true;
            }

            return IntPtr.Zero;
        }

        private void Scroll(IntPtr wParam)
        {
            if (ScrollViewer == null)
                return;

            // HIWORD is the signed wheel delta: wParam 0x00780000 gives 120, so the offset grows
            // by 60, while a negative delta moves 60 left.
            int direction = (HIWORD(wParam) > 0 ? 1 : -1) * ScrollFactor;
            double offset = ScrollViewer.HorizontalOffset + direction;

            // Offsets below zero are clamped, so repeated tilts at the left edge stay at 0.
            if (offset < 0.0)
            {
                offset = 0.0;
            }

            ScrollViewer.ScrollToHorizontalOffset(offset);
        }

        private static int HIWORD(IntPtr ptr)
        {
            // Shifts out the low 16 bits and casts to short so that values above 0x7FFF come back
            // negative, e.g. 0xFF88 becomes -120.
            return unchecked((short)((long)ptr >> 16 & 0xFFFF));
        }
    }
}
