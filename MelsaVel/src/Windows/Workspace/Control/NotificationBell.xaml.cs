/*
 * Animates a notification icon flying from one window to the visible notification bell, and runs
 * the bell's own progress ring, spin and swing animations. A transparent popup that follows the
 * host window moves along a curved path while the icon shrinks and fades. The bell subscribes to
 * the shared notification center while loaded, shows a progress arc or spinner while transfers
 * run, and swings once when the last transfer finishes. A single timer drives both bell animations
 * and runs only while one of them is active.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// A 32-by-32 element hosted in its own popup. Its Position property animates from 0 to 1 and
    /// both moves the popup and redraws the icon.
    /// </summary>
    internal sealed class NotificationFlight : FrameworkElement
    {
        private readonly Point start, end;
        private readonly ImageSource icon;
        private readonly Popup popup;

        private NotificationFlight(Window host, Point start, Point end)
        {
            this.start = start;
            this.end = end;
            this.icon = (ImageSource)host.FindResource("NotificationArchiveIcon");
            this.IsHitTestVisible = false;
            this.Width = this.Height = 32;
            this.popup = new Popup { PlacementTarget = host, Placement = PlacementMode.Relative, AllowsTransparency = true, StaysOpen = true, Focusable = false, IsHitTestVisible = false, Child = this };
        }

        /// <summary>
        /// Nothing is played when client-area animation is turned off, when either window is
        /// hidden, when the host is minimized or when no visible bell is found.
        /// </summary>
        internal static void Play(Window source, Window host)
        {
            if (!SystemParameters.ClientAreaAnimation || host == null || !host.IsVisible || host.WindowState == WindowState.Minimized || !source.IsVisible ||
                FindBell(host) is not { } bell)
                return;
            var start = host.PointFromScreen(source.PointToScreen(new Point(source.ActualWidth / 2, source.ActualHeight / 2)));
            var end = host.PointFromScreen(bell.PointToScreen(new Point(bell.ActualWidth / 2, bell.ActualHeight / 2)));
            var flight = new NotificationFlight(host, start, end);
            flight.Move();
            flight.popup.IsOpen = true;
            // Closes the popup if the host window closes during the flight; the handler is removed
            // when the animation completes.
            EventHandler closed = (_, __) => flight.popup.IsOpen = false;
            host.Closed += closed;
            var animation = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            };
            animation.Completed += (_, _) => { flight.popup.IsOpen = false; host.Closed -= closed; };
            flight.BeginAnimation(PositionProperty, animation);
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first visible NotificationBell,
        /// or null.
        /// </summary>
        private static NotificationBell FindBell(DependencyObject root)
        {
            if (root is NotificationBell bell && bell.IsVisible)
                return bell;
            for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
                if (FindBell(System.Windows.Media.VisualTreeHelper.GetChild(root, index)) is { } found)
                    return found;
            return null;
        }

        private void Move()
        {
            var progress = (double)this.GetValue(PositionProperty);
            // The quadratic Bezier control point sits a quarter of the way across and 70 px above
            // the higher endpoint, but never above 16. For example, start (100,300) and end
            // (500,40) give the control point (200,16).
            var control = new Point(start.X + (end.X - start.X) * 0.25, Math.Max(16, Math.Min(start.Y, end.Y) - 70));
            var point = new Point((1 - progress) * (1 - progress) * start.X + 2 * (1 - progress) * progress * control.X + progress * progress * end.X,
                (1 - progress) * (1 - progress) * start.Y + 2 * (1 - progress) * progress * control.Y + progress * progress * end.Y);
            // Subtracting 16 centres the 32-pixel element on the curve point.
            this.popup.HorizontalOffset = point.X - 16;
            this.popup.VerticalOffset = point.Y - 16;
        }

        protected override void OnRender(DrawingContext context)
        {
            var progress = (double)this.GetValue(PositionProperty);
            // The icon height shrinks from 24 at progress 0 to 8.4 at progress 1.
            var height = 32 * 0.75 * (1 - progress * 0.65);
            var center = new Point(16, 16);
            // Opacity stays at 1 until progress 0.8, then fades linearly to 0 at the end.
            context.PushOpacity(Math.Min(1, (1 - progress) * 5));
            // Width is derived from height with a fixed ratio, so the icon keeps its proportions
            // as it shrinks.
            var width = height * 19.7099 / 28.6304;
            context.DrawImage(icon, new Rect(center.X - width / 2, center.Y - height / 2, width, height));
            context.Pop();
        }

        /// <summary>
        /// AffectsRender calls OnRender again on each change, and the callback moves the popup, so
        /// every animation frame updates both position and size.
        /// </summary>
        private static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            "Position", typeof(double), typeof(NotificationFlight),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender,
                (sender, _) => ((NotificationFlight)sender).Move()));
    }

    public partial class NotificationBell : UserControl
    {
        private bool viewing, spinning;
        private readonly System.Diagnostics.Stopwatch animationClock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Ticks at about 30 frames per second.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer animationTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33.333333333333336) };
        private double swingStarted = -1;

        public NotificationBell()
        {
            this.InitializeComponent();
            this.animationTimer.Tick += (_, __) => this.Animate();
            // Subscriptions last only while the control is loaded. Unloading removes them, closes
            // the popover and resets the bell.
            this.Loaded += (_, __) =>
            {
                NotificationCenter.Shared.TransferProgressChanged += this.UpdateProgress;
                NotificationCenter.Shared.TransferFinished += this.TaskFinished;
                this.UpdateProgress();
            };
            this.Unloaded += (_, __) =>
            {
                this.Popover.IsOpen = false;
                this.SetViewing(false);
                NotificationCenter.Shared.TransferProgressChanged -= this.UpdateProgress;
                NotificationCenter.Shared.TransferFinished -= this.TaskFinished;
                this.animationTimer.Stop();
                this.swingStarted = -1;
                this.BellRotation.Angle = 0;
            };
        }

        private void UpdateProgress()
        {
            var center = NotificationCenter.Shared;
            var running = center.HasRunningTransfers;
            this.BellGlyph.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
            this.ProgressGlyph.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            var fraction = center.TransferFraction;
            // When transfers run but report no fraction, a quarter arc is drawn and rotated
            // instead of showing progress.
            this.spinning = running && fraction == null;
            this.ProgressArc.Data = ProgressGeometry(this.spinning ? 0.25 : fraction ?? 0);
            if (!this.spinning)
                this.ProgressRotation.Angle = 0;
            if (running)
            {
                // A running transfer cancels any swing that is still in progress.
                this.swingStarted = -1;
                this.BellRotation.Angle = 0;
            }
            this.Animate();
        }

        // Draws a clockwise arc from 12 o’clock for the transfer fraction.
        private static Geometry ProgressGeometry(double fraction)
        {
            // A full fraction is drawn as a whole circle, because an arc whose start and end
            // points are the same would draw nothing.
            if (fraction >= 1)
                return new EllipseGeometry(new Point(8, 8), 7, 7);
            var geometry = new StreamGeometry();
            if (fraction <= 0)
                return geometry;
            var angle = fraction * 2 * Math.PI;
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(8, 1), false, false);
                // The end point lies on the radius-7 circle around (8,8). For example, 0.25 gives
                // angle π/2 and the end point (15,8). The large-arc flag is needed once the
                // fraction passes one half.
                context.ArcTo(new Point(8 + 7 * Math.Sin(angle), 8 - 7 * Math.Cos(angle)),
                    new Size(7, 7), 0, fraction > 0.5, System.Windows.Media.SweepDirection.Clockwise, true, false);
            }
            geometry.Freeze();
            return geometry;
        }

        private void TaskFinished()
        {
            // The swing starts only after the last running transfer has finished.
            if (NotificationCenter.Shared.HasRunningTransfers)
                return;
            this.swingStarted = animationClock.Elapsed.TotalSeconds;
            this.Animate();
        }

        private void Animate()
        {
            var seconds = animationClock.Elapsed.TotalSeconds;
            if (spinning)
                this.ProgressRotation.Angle = (seconds / 1.2 * 360) % 360;
            // A swingStarted of -1 counts as an elapsed time of 1, which means no swing.
            var elapsed = swingStarted < 0 ? 1 : seconds - swingStarted;
            var swinging = elapsed < 1;
            // Four oscillations over one second with an 18° amplitude that decays linearly to
            // zero. At t = 0.0625 the angle is 18 × 1 × 0.9375 ≈ 16.9°.
            this.BellRotation.Angle = swinging ? 18 * Math.Sin(4 * Math.PI * 2 * elapsed) * (1 - elapsed) : 0;
            // The timer stops itself once neither animation is active.
            if (spinning || swinging)
                this.animationTimer.Start();
            else
                this.animationTimer.Stop();
        }

        private void Toggle(object sender, RoutedEventArgs e) { this.Popover.IsOpen = !this.Popover.IsOpen; e.Handled = true; }

        private void Opened(object sender, EventArgs e) { this.SetViewing(true); }

        private void Closed(object sender, EventArgs e) { this.SetViewing(false); }

        /// <summary>
        /// Acts only on a real change, and BeginViewing is called only when viewing starts.
        /// </summary>
        private void SetViewing(bool value)
        {
            if (viewing == value)
                return;
            viewing = value;
            if (value)
                NotificationCenter.Shared.BeginViewing();
        }

        private void ClearFinished(object sender, RoutedEventArgs e) { NotificationCenter.Shared.ClearFinished(); }

        private void Stop(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is AppNotification notification)
                notification.Cancel();
        }

        /// <summary>
        /// The popover is closed before the notification is opened.
        /// </summary>
        private void OpenItem(object sender, RoutedEventArgs e)
        {
            this.Popover.IsOpen = false;
            if ((sender as FrameworkElement)?.DataContext is AppNotification notification)
                notification.Open();
        }
    }
}
