/*
 * Attached behavior that turns a ScrollViewer's template scroll bars into overlay bars: they fade
 * in when their offset changes or the mouse enters them, and fade out after an idle delay, while a
 * hovered bar gets a thicker knob and a visible track. Setting IsEnabled hooks Loaded and
 * Unloaded, and on load an OverlayState is created, stored in the private State property, and
 * wired to the viewer's and bars' scroll, mouse and capture events. A process-wide AlwaysShow flag
 * comes from the user's accessibility registry setting and high contrast, is cached, and is
 * cleared on UserPreferenceChanged. ApplyScrollBarMode publishes that flag and AutoHideScrollBars
 * into application resources and raises ScrollBarModeChanged. Animations run only when
 * SystemParameters.ClientAreaAnimation is on; otherwise values snap.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MelsaVel;

public static class OverlayScrollBarBehavior
{
    internal static readonly TimeSpan FadeInDuration = TimeSpan.FromMilliseconds(200);
    internal static readonly TimeSpan FadeOutDuration = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan IdleDelay = TimeSpan.FromMilliseconds(900);
    private const double ThinKnobThickness = 2;
    private const double HoverKnobThickness = 6;
    private const double AlwaysKnobThickness = 6;
    internal static readonly TimeSpan ExpandDuration = TimeSpan.FromMilliseconds(200);
    internal static readonly TimeSpan CollapseDuration = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Clamps phase to 0..1, then applies a cubic ease-in-out that is symmetric about 0.5; e.g.
    /// 0.25 gives 4·0.25³ = 0.0625, and 0.75 gives 1 − 0.5³/2 = 0.9375.
    /// </summary>
    internal static double EaseInOut(double phase)
    {
        var value = Math.Max(0, Math.Min(1, phase));
        return value < .5 ? 4 * value * value * value : 1 - Math.Pow(-2 * value + 2, 3) / 2;
    }

    /// <summary>
    /// Scales a full duration by how far a value still has to travel, clamped to 0..1, with a 1 ms
    /// floor; e.g. a 300 ms fade-out starting from opacity 0.4 lasts 120 ms, and a distance of 0
    /// still yields a 1 ms animation that replaces whatever was running.
    /// </summary>
    private static Duration Remaining(TimeSpan full, double distance) => new(TimeSpan.FromMilliseconds(
        Math.Max(1, full.TotalMilliseconds * Math.Max(0, Math.Min(1, distance)))));

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(OverlayScrollBarBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty AlwaysVisibleProperty =
        DependencyProperty.RegisterAttached(
            "AlwaysVisible",
            typeof(bool),
            typeof(OverlayScrollBarBehavior),
            new PropertyMetadata(true, OnAlwaysVisibleChanged));

    /// <summary>
    /// SetExpanded sets this on each bar, animated or snapped, to 2 when collapsed and 6 when
    /// hovered.
    /// </summary>
    public static readonly DependencyProperty KnobThicknessProperty =
        DependencyProperty.RegisterAttached(
            "KnobThickness",
            typeof(double),
            typeof(OverlayScrollBarBehavior),
            new PropertyMetadata(HoverKnobThickness));

    public static readonly DependencyProperty TrackOpacityProperty =
        DependencyProperty.RegisterAttached(
            "TrackOpacity",
            typeof(double),
            typeof(OverlayScrollBarBehavior),
            new PropertyMetadata(1.0));

    /// <summary>
    /// Holds the per-viewer OverlayState; its presence is what Attach checks to avoid wiring the
    /// same viewer twice.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(OverlayState),
            typeof(OverlayScrollBarBehavior),
            new PropertyMetadata(null));

    private const string AlwaysVisibleResourceKey = "OverlayScrollBarsAlwaysVisible";
    private const string SystemAlwaysVisibleResourceKey = "OverlayScrollBarsSystemAlwaysVisible";
    /// <summary>
    /// Null means the system setting has not been read yet; AlwaysShow fills it on first access.
    /// </summary>
    private static bool? alwaysShow;
    private static bool autoHideScrollBars;

    static OverlayScrollBarBehavior()
    {
        // Any user preference change drops the cache so the next read rereads the registry. The
        // mode is reapplied only if a value had been cached and the fresh value differs, and that
        // work is queued on the application dispatcher instead of running inside the event.
        SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            var previous = alwaysShow;
            alwaysShow = null;
            if (previous is { } && previous != AlwaysShow)
            {
                Application.Current?.Dispatcher.BeginInvoke(ApplyScrollBarMode);
            }
        };
    }

    internal static bool AlwaysShowScrollBars => AlwaysShow;

    internal static bool AutoHideScrollBars
    {
        get => autoHideScrollBars;
        // Reapplies the mode on every assignment, even if the value is unchanged.
        set
        {
            autoHideScrollBars = value;
            ApplyScrollBarMode();
        }
    }

    internal static event EventHandler? ScrollBarModeChanged;

    private static void ApplyScrollBarMode()
    {
        if (Application.Current is { } app)
        {
            // Bars stay visible unless auto-hide is on and the system allows hiding; e.g.
            // auto-hide true with AlwaysShow false stores false.
            app.Resources[AlwaysVisibleResourceKey] = !autoHideScrollBars || AlwaysShow;
            app.Resources[SystemAlwaysVisibleResourceKey] = AlwaysShow;
        }

        // Raised even when there is no current Application to receive resources.
        ScrollBarModeChanged?.Invoke(null, EventArgs.Empty);
    }

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    public static bool GetAlwaysVisible(DependencyObject obj) => (bool)obj.GetValue(AlwaysVisibleProperty);
    public static void SetAlwaysVisible(DependencyObject obj, bool value) => obj.SetValue(AlwaysVisibleProperty, value);

    public static double GetKnobThickness(DependencyObject obj) => (double)obj.GetValue(KnobThicknessProperty);
    public static void SetKnobThickness(DependencyObject obj, double value) => obj.SetValue(KnobThicknessProperty, value);

    public static double GetTrackOpacity(DependencyObject obj) => (double)obj.GetValue(TrackOpacityProperty);
    public static void SetTrackOpacity(DependencyObject obj, double value) => obj.SetValue(TrackOpacityProperty, value);

    /// <summary>
    /// Per-ScrollViewer state. verticalShown and horizontalShown record the last visibility applied
    /// to each bar, so repeated animated requests for the same state do not restart fades.
    /// </summary>
    private sealed class OverlayState
    {
        private readonly ScrollViewer scrollViewer;
        private readonly DispatcherTimer idleTimer;
        private ScrollBar? verticalBar;
        private ScrollBar? horizontalBar;
        private bool verticalShown;
        private bool horizontalShown;
        /// <summary>
        /// Either the system setting or the viewer's own AlwaysVisible property forces the bars to
        /// stay shown.
        /// </summary>
        private bool AlwaysVisible => AlwaysShow || GetAlwaysVisible(scrollViewer);

        public OverlayState(ScrollViewer scrollViewer)
        {
            this.scrollViewer = scrollViewer;
            // The timer runs on the viewer's dispatcher; while started it calls OnIdle every 900
            // ms until OnIdle or RestartIdle stops it.
            idleTimer = new DispatcherTimer(DispatcherPriority.Normal, scrollViewer.Dispatcher)
            {
                Interval = IdleDelay,
            };
            idleTimer.Tick += OnIdle;
        }

        public void Attach()
        {
            // Template parts are looked up by name after the outer Attach has called
            // ApplyTemplate; a missing part stays null and Bars() leaves it out.
            verticalBar = scrollViewer.Template?.FindName("PART_VerticalScrollBar", scrollViewer) as ScrollBar;
            horizontalBar = scrollViewer.Template?.FindName("PART_HorizontalScrollBar", scrollViewer) as ScrollBar;

            scrollViewer.ScrollChanged += OnScrollChanged;
            scrollViewer.MouseLeave += OnMouseLeave;
            foreach (var bar in Bars())
            {
                bar.MouseEnter += OnBarMouseEnter;
                bar.MouseLeave += OnMouseLeave;
                bar.LostMouseCapture += OnLostMouseCapture;
                // Every bar starts collapsed without animation: thin knob, transparent track.
                SetExpanded(bar, false, animate: false);
            }

            if (AlwaysVisible)
            {
                SetShown(true, false);
            }
            else
            {
                SetShown(false, false);
            }
        }

        /// <summary>
        /// Resyncs after a visibility setting changes. It stops the idle countdown, keeps a bar
        /// that is under the mouse expanded, and snaps visibility to the current mode.
        /// </summary>
        public void ApplyMode()
        {
            idleTimer.Stop();
            foreach (var bar in Bars())
            {
                SetExpanded(bar, bar.IsMouseOver, animate: false);
            }

            SetShown(AlwaysVisible, false);
        }

        /// <summary>
        /// Restores each bar to full opacity and hit testing, so a disabled or unloaded viewer
        /// shows plain bars.
        /// </summary>
        public void Detach()
        {
            idleTimer.Stop();
            scrollViewer.ScrollChanged -= OnScrollChanged;
            scrollViewer.MouseLeave -= OnMouseLeave;
            foreach (var bar in Bars())
            {
                bar.MouseEnter -= OnBarMouseEnter;
                bar.MouseLeave -= OnMouseLeave;
                bar.LostMouseCapture -= OnLostMouseCapture;
                bar.BeginAnimation(UIElement.OpacityProperty, null);
                bar.Opacity = 1;
                bar.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Returns zero, one or two bars depending on which template parts were found.
        /// </summary>
        private ScrollBar[] Bars() => (verticalBar, horizontalBar) switch
        {
            (ScrollBar vertical, ScrollBar horizontal) => [vertical, horizontal],
            (ScrollBar vertical, null) => [vertical],
            (null, ScrollBar horizontal) => [horizontal],
            _ => []
        };

        /// <summary>
        /// ScrollChanged also fires for extent and viewport changes; only a nonzero offset change
        /// reveals the matching bar.
        /// </summary>
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0)
            {
                Reveal(verticalBar);
            }

            if (e.HorizontalChange != 0)
            {
                Reveal(horizontalBar);
            }
        }

        private void OnBarMouseEnter(object sender, MouseEventArgs e)
        {
            var bar = (ScrollBar)sender;
            SetExpanded(bar, true, animate: true);
            Reveal(bar);
        }

        /// <summary>
        /// Handles the viewer and the bars. A bar whose thumb is still captured, as while dragging,
        /// stays expanded until LostMouseCapture.
        /// </summary>
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is ScrollBar bar && !bar.IsMouseCaptureWithin)
            {
                SetExpanded(bar, false, animate: true);
            }

            RestartIdle();
        }

        /// <summary>
        /// Ending a drag with the pointer outside the bar collapses it now, since its MouseLeave
        /// was skipped earlier because of the capture.
        /// </summary>
        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (sender is ScrollBar bar && !bar.IsMouseOver)
            {
                SetExpanded(bar, false, animate: true);
            }

            RestartIdle();
        }

        private void SetExpanded(ScrollBar bar, bool expanded, bool animate)
        {
            var thickness = expanded ? HoverKnobThickness : ThinKnobThickness;
            // The track is fully opaque when expanded and transparent when collapsed.
            var opacity = expanded ? 1.0 : 0.0;

            if (animate && SystemParameters.ClientAreaAnimation)
            {
                // The duration scales with how far the track opacity still has to move, and both
                // animations share it so they end together; e.g. collapsing from track opacity 0.5
                // takes 125 ms.
                var duration = Remaining(expanded ? ExpandDuration : CollapseDuration,
                    Math.Abs(opacity - GetTrackOpacity(bar)));
                bar.BeginAnimation(KnobThicknessProperty, new DoubleAnimation(thickness, duration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                });
                bar.BeginAnimation(TrackOpacityProperty, new DoubleAnimation(opacity, duration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                });
            }
            else
            {
                // Running animations must be removed first, because an animated value takes
                // precedence over the local values set next.
                bar.BeginAnimation(KnobThicknessProperty, null);
                bar.BeginAnimation(TrackOpacityProperty, null);
                SetKnobThickness(bar, thickness);
                SetTrackOpacity(bar, opacity);
            }
        }

        private void Reveal(ScrollBar? bar)
        {
            if (bar == null)
            {
                return;
            }

            SetBarShown(bar, true, animate: true);
            RestartIdle();
        }

        /// <summary>
        /// There is nothing to hide when bars are forced visible. Stopping and then starting the
        /// timer restarts the full 900 ms countdown.
        /// </summary>
        private void RestartIdle()
        {
            if (AlwaysVisible)
            {
                return;
            }

            idleTimer.Stop();
            idleTimer.Start();
        }

        /// <summary>
        /// Hides each bar that is neither under the mouse nor holding capture. If any bar is still
        /// in use, the timer keeps running and checks again on the next tick.
        /// </summary>
        private void OnIdle(object? sender, EventArgs e)
        {
            var hovering = false;
            foreach (var bar in Bars())
            {
                if (bar.IsMouseOver || bar.IsMouseCaptureWithin)
                {
                    hovering = true;
                }
                else
                {
                    SetBarShown(bar, false, animate: true);
                }
            }

            if (!hovering)
            {
                idleTimer.Stop();
            }
        }

        private void SetShown(bool show, bool animate)
        {
            foreach (var bar in Bars())
            {
                SetBarShown(bar, show, animate);
            }
        }

        private void SetBarShown(ScrollBar bar, bool show, bool animate)
        {
            // Forced visibility overrides any request to hide.
            if (AlwaysVisible)
            {
                show = true;
            }

            // Any bar that is not the vertical one is treated as the horizontal one.
            var isVertical = bar == verticalBar;
            // Only animated requests that match the current state are skipped. Non-animated calls
            // always reapply, which Attach and ApplyMode rely on to snap opacity.
            if ((show == (isVertical ? verticalShown : horizontalShown)) && animate)
            {
                return;
            }

            if (isVertical)
            {
                verticalShown = show;
            }
            else
            {
                horizontalShown = show;
            }

            // A hidden bar takes no clicks, so content under it stays reachable.
            bar.IsHitTestVisible = show;

            if (animate && SystemParameters.ClientAreaAnimation)
            {
                var target = show ? 1.0 : 0.0;
                // E.g. fading in from opacity 0.7 takes 0.3 × 200 = 60 ms.
                var duration = Remaining(show ? FadeInDuration : FadeOutDuration,
                    Math.Abs(target - bar.Opacity));
                var animation = new DoubleAnimation(target, duration)
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                };
                bar.BeginAnimation(UIElement.OpacityProperty, animation);
            }
            else
            {
                // Clearing the animation lets the local 0 or 1 take effect.
                bar.BeginAnimation(UIElement.OpacityProperty, null);
                bar.Opacity = show ? 1 : 0;
            }
        }
    }

    private static void OnAlwaysVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d.GetValue(StateProperty) is OverlayState state)
        {
            state.ApplyMode();
        }
    }

    /// <summary>
    /// Reads the DynamicScrollbars DWORD under the user's accessibility key. A missing key, a
    /// missing or non-integer value, or any exception leaves dynamic bars enabled. A value of 0
    /// means always show, and high contrast forces always show too; e.g. value 1 without high
    /// contrast yields false.
    /// </summary>
    private static bool AlwaysShow
    {
        get
        {
            if (alwaysShow is null)
            {
                var enabled = true;
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Accessibility");
                    if (key?.GetValue("DynamicScrollbars") is int value)
                    {
                        enabled = value != 0;
                    }
                }
                catch (Exception)
                {
                }

                alwaysShow = !enabled || SystemParameters.HighContrast;
            }

            return alwaysShow.Value;
        }
    }

    /// <summary>
    /// Targets other than ScrollViewer are ignored. A viewer that is already loaded is attached at
    /// once, because its Loaded event has already fired.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer scrollViewer)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            scrollViewer.Loaded += OnLoaded;
            scrollViewer.Unloaded += OnUnloaded;
            if (scrollViewer.IsLoaded)
            {
                Attach(scrollViewer);
            }
        }
        else
        {
            scrollViewer.Loaded -= OnLoaded;
            scrollViewer.Unloaded -= OnUnloaded;
            Detach(scrollViewer);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Attach((ScrollViewer)sender);
    private static void OnUnloaded(object sender, RoutedEventArgs e) => Detach((ScrollViewer)sender);

    /// <summary>
    /// Loaded can fire more than once, so an existing State means the viewer is already wired.
    /// ApplyTemplate runs first so the template parts can be found.
    /// </summary>
    private static void Attach(ScrollViewer scrollViewer)
    {
        if (scrollViewer.GetValue(StateProperty) is not null)
        {
            return;
        }

        scrollViewer.ApplyTemplate();
        var state = new OverlayState(scrollViewer);
        scrollViewer.SetValue(StateProperty, state);
        state.Attach();
    }

    /// <summary>
    /// Unloading discards the state, so a later Loaded builds a new one and finds the template
    /// parts again.
    /// </summary>
    private static void Detach(ScrollViewer scrollViewer)
    {
        if (scrollViewer.GetValue(StateProperty) is OverlayState state)
        {
            state.Detach();
            scrollViewer.ClearValue(StateProperty);
        }
    }
}
