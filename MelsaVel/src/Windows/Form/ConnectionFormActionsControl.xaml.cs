/*
 * Hosts the SSH toggle, the SSH settings panel and the Save, Test and Connect buttons of a
 * connection form, and refits the owning window's height whenever the SSH section appears or
 * disappears. UpdateLayoutState sets visibility and the buttons' grid row, then RequestOwnerResize
 * queues a Render-priority dispatcher callback that measures the window content and either sets
 * the height at once or waits one rendered frame and animates it. A shared version counter makes
 * delayed callbacks and animation completions from older requests do nothing, and the buttons
 * slide from their old spot with a translate transform in step with the height animation. Save and
 * Connect first await the optional RefusesSaving check.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Windows.Form
{
    public partial class ConnectionFormActionsControl : UserControl
    {
        public event RoutedEventHandler SaveClicked;
        public event RoutedEventHandler TestClicked;
        public event RoutedEventHandler ConnectClicked;
        /// <summary>
        /// Optional async check run before Save and Connect; a true result cancels the click, and
        /// null means no check.
        /// </summary>
        public Func<Task<bool>> RefusesSaving { get; set; }

        /// <summary>
        /// Changing either property re-runs the layout without animation, but only once
        /// IsInitialized is true.
        /// </summary>
        public static readonly DependencyProperty SupportsSSHProperty = DependencyProperty.Register(
            nameof(SupportsSSH), typeof(bool), typeof(ConnectionFormActionsControl),
            new PropertyMetadata(false, OnLayoutPropertyChanged));

        /// <summary>
        /// Defaults to true and is copied to SSHConfiguration.HasPasswordMode on each layout
        /// update.
        /// </summary>
        public static readonly DependencyProperty SSHHasPasswordModeProperty = DependencyProperty.Register(
            nameof(SSHHasPasswordMode), typeof(bool), typeof(ConnectionFormActionsControl),
            new PropertyMetadata(true, OnLayoutPropertyChanged));

        /// <summary>
        /// Shared by the height animation and the button slide so both finish together.
        /// </summary>
        private const double ResizeAnimationDurationMilliseconds = 160;

        /// <summary>
        /// Incremented by each resize request and on unload; delayed callbacks compare the value
        /// they captured against it and quit if it has changed.
        /// </summary>
        private int _resizeRequestVersion;
        private bool _isResizeAnimationActive;
        private bool _isActionButtonsAnimationActive;
        /// <summary>
        /// Y of ActionButtons relative to the window content, captured before a layout change and
        /// consumed, then cleared, by the next resize callback.
        /// </summary>
        private double? _actionButtonsTransitionStartY;
        private readonly TranslateTransform _actionButtonsTranslation;
        /// <summary>
        /// The pending one-shot CompositionTarget.Rendering handler, kept so a newer request or
        /// unload can detach it.
        /// </summary>
        private EventHandler _preparedFrameRenderingHandler;
        /// <summary>
        /// True while RefusesSaving is being awaited.
        /// </summary>
        private bool _isCheckingRefusal;

        public ConnectionFormActionsControl()
        {
            InitializeComponent();
            // The transform is installed before the first layout update so later slides have a
            // target; that first update requests no resize because IsLoaded is still false.
            _actionButtonsTranslation = new TranslateTransform();
            ActionButtons.RenderTransform = _actionButtonsTranslation;
            UpdateLayoutState(animateResize: false);
            // Resize requests made before loading are dropped, so OnLoaded runs the layout again.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public bool SupportsSSH
        {
            get => (bool)GetValue(SupportsSSHProperty);
            set => SetValue(SupportsSSHProperty, value);
        }

        public bool SSHHasPasswordMode
        {
            get => (bool)GetValue(SSHHasPasswordModeProperty);
            set => SetValue(SSHHasPasswordModeProperty, value);
        }

        public ToggleButton OverSSH => OverSSHToggle;
        public SSHConfigurationControl SSH => SSHConfiguration;
        public Button TestButtonControl => TestButton;

        public Connection Connection
        {
            get => SSHConfiguration.Connection;
            set => SSHConfiguration.Connection = value;
        }

        /// <summary>
        /// Snaps the owner window to its content without animation; does nothing until the control
        /// is loaded.
        /// </summary>
        internal void ResizeOwnerToContent()
        {
            RequestOwnerResize(animateResize: false);
        }

        private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ConnectionFormActionsControl control && control.IsInitialized)
            {
                control.UpdateLayoutState(animateResize: false);
            }
        }

        private void OverSSHChanged(object sender, RoutedEventArgs e)
        {
            UpdateLayoutState(animateResize: true);
        }

        private void UpdateLayoutState(bool animateResize)
        {
            // The buttons' position is captured before visibility and grid row change, so the
            // offset computed later compares the old and new positions.
            CaptureActionButtonsTransitionStart(animateResize);

            // If SupportsSSH is false the SSH panel stays hidden even when the toggle is checked.
            bool overSSH = SupportsSSH && OverSSHToggle.IsChecked == true;
            OverSSHToggle.Visibility = SupportsSSH ? Visibility.Visible : Visibility.Collapsed;
            SSHConfiguration.Visibility = overSSH ? Visibility.Visible : Visibility.Collapsed;
            SSHConfiguration.HasPasswordMode = SSHHasPasswordMode;
            SSHConfiguration.UpdateAuthenticationState();
            // ActionButtons move to grid row 2 while the SSH settings show, row 0 otherwise.
            Grid.SetRow(ActionButtons, overSSH ? 2 : 0);

            RequestOwnerResize(animateResize);
        }

        private void RequestOwnerResize(bool animateResize)
        {
            // Before loading there is no window to size; OnLoaded repeats the update.
            if (!IsLoaded)
            {
                return;
            }

            // A newer refresh supersedes every delayed frame from an older one so
            // two overlapping animations can never fight over the window height.
            CancelPreparedResize();
            int requestVersion = ++_resizeRequestVersion;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (requestVersion != _resizeRequestVersion)
                {
                    return;
                }

                Window window = Window.GetWindow(this);
                if (window?.Content is not FrameworkElement content)
                {
                    return;
                }

                // Taken and cleared here so a start position is used by at most one resize.
                double? actionButtonsTransitionStartY = _actionButtonsTransitionStartY;
                _actionButtonsTransitionStartY = null;

                // Running animations are stopped first so the height and button position read
                // below come from a settled state.
                StopResizeAnimation(window);
                StopActionButtonsAnimation();
                content.InvalidateMeasure();
                // Falls back to the window width minus 2, clamped at 0, while the content has no
                // width yet.
                double availableWidth = content.ActualWidth > 0
                    ? content.ActualWidth
                    : Math.Max(0, window.ActualWidth - 2);
                // Infinite height lets the content report its natural height.
                content.Measure(new Size(availableWidth, double.PositiveInfinity));
                // The assigned height must include the window's non-client chrome too.
                double chromeHeight = GetWindowChromeHeight(window, content);
                // For example, content wanting 400 with 32 of chrome gives a window height of 432.
                double desiredHeight = content.DesiredSize.Height + chromeHeight;
                if (desiredHeight <= 0)
                {
                    return;
                }

                // Arranging at the target height now lets the buttons' new position be read before
                // the window changes.
                content.Arrange(new Rect(0, 0, availableWidth, Math.Max(0, desiredHeight - chromeHeight)));
                double actionButtonsOffset = GetActionButtonsTransitionOffset(content, actionButtonsTransitionStartY, animateResize);

                // Manual sizing so the explicit Height set below governs the window.
                window.SizeToContent = SizeToContent.Manual;
                // Jumps straight to the height when no animation was asked, client-area animations
                // are off in the system, the window is hidden, or the change is under half a
                // pixel.
                if (!animateResize
                    || !SystemParameters.ClientAreaAnimation
                    || !window.IsVisible
                    || Math.Abs(window.ActualHeight - desiredHeight) < 0.5)
                {
                    StopActionButtonsAnimation();
                    window.Height = desiredHeight;
                    return;
                }

                // The arrange pass above lives on the dispatcher, which WPF can
                // coalesce into the same frame as our animation start — leaving a
                // frame where the part we are about to reveal has a height but no
                // final layout. Let that frame get prepared first, then start the
                // owner height and the action-button slide together.
                ScheduleOwnerResizeAfterPreparedFrame(window, desiredHeight, actionButtonsOffset, requestVersion);
            }));
        }

        /// <summary>
        /// Presets the button offset so the next frame draws the buttons at their old spot, then
        /// after one Rendering callback dispatches the animation at Input priority, dropping it if
        /// a newer request came or the control now sits in another window.
        /// </summary>
        private void ScheduleOwnerResizeAfterPreparedFrame(Window window, double desiredHeight, double actionButtonsOffset, int requestVersion)
        {
            _actionButtonsTranslation.Y = actionButtonsOffset;

            EventHandler renderingHandler = null;
            renderingHandler = (_, _) =>
            {
                // One-shot: the handler detaches itself before doing anything else.
                CompositionTarget.Rendering -= renderingHandler;
                // Clears the field only if it still holds this handler, so a newer pending handler
                // is left in place.
                if (_preparedFrameRenderingHandler == renderingHandler)
                {
                    _preparedFrameRenderingHandler = null;
                }

                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (requestVersion != _resizeRequestVersion || Window.GetWindow(this) != window)
                    {
                        return;
                    }

                    AnimateOwnerHeight(window, desiredHeight, actionButtonsOffset, requestVersion);
                }));
            };
            _preparedFrameRenderingHandler = renderingHandler;
            CompositionTarget.Rendering += renderingHandler;
        }

        /// <summary>
        /// Detaching the pending handler means its animation never starts.
        /// </summary>
        private void CancelPreparedResize()
        {
            if (_preparedFrameRenderingHandler == null)
            {
                return;
            }

            CompositionTarget.Rendering -= _preparedFrameRenderingHandler;
            _preparedFrameRenderingHandler = null;
        }

        /// <summary>
        /// Animates from the current ActualHeight to the target; on completion the final Height is
        /// written as a plain value and the animation removed, unless a newer request has
        /// superseded this one.
        /// </summary>
        private void AnimateOwnerHeight(Window window, double desiredHeight, double actionButtonsOffset, int requestVersion)
        {
            var duration = TimeSpan.FromMilliseconds(ResizeAnimationDurationMilliseconds);
            var heightAnimation = new DoubleAnimation
            {
                From = window.ActualHeight,
                To = desiredHeight,
                Duration = duration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.HoldEnd
            };

            _isResizeAnimationActive = true;
            heightAnimation.Completed += (_, _) =>
            {
                if (requestVersion != _resizeRequestVersion)
                {
                    return;
                }

                window.Height = desiredHeight;
                window.BeginAnimation(FrameworkElement.HeightProperty, null);
                _isResizeAnimationActive = false;
            };
            window.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation, HandoffBehavior.SnapshotAndReplace);
            AnimateActionButtons(actionButtonsOffset, duration, requestVersion);
        }

        /// <summary>
        /// Copying ActualHeight into Height before removing the animation freezes the window where
        /// it is instead of snapping back to the old base value.
        /// </summary>
        private void StopResizeAnimation(Window window)
        {
            if (!_isResizeAnimationActive)
            {
                return;
            }

            window.Height = window.ActualHeight;
            window.BeginAnimation(FrameworkElement.HeightProperty, null);
            _isResizeAnimationActive = false;
        }

        private void AnimateActionButtons(double offset, TimeSpan duration, int requestVersion)
        {
            // Offsets under half a pixel get no slide, only a reset to 0.
            if (Math.Abs(offset) < 0.5)
            {
                StopActionButtonsAnimation();
                return;
            }

            // For example, buttons that were at y 40 and are now at y 260 get offset -220: they
            // are drawn at the old spot and ease back to 0.
            _actionButtonsTranslation.Y = offset;
            var transitionAnimation = new DoubleAnimation
            {
                From = offset,
                To = 0,
                Duration = duration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.HoldEnd
            };

            _isActionButtonsAnimationActive = true;
            transitionAnimation.Completed += (_, _) =>
            {
                if (requestVersion != _resizeRequestVersion)
                {
                    return;
                }

                _actionButtonsTranslation.Y = 0;
                _actionButtonsTranslation.BeginAnimation(TranslateTransform.YProperty, null);
                _isActionButtonsAnimationActive = false;
            };
            _actionButtonsTranslation.BeginAnimation(TranslateTransform.YProperty, transitionAnimation, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Always leaves the translation at Y 0, whether or not a slide was running.
        /// </summary>
        private void StopActionButtonsAnimation()
        {
            if (_isActionButtonsAnimationActive)
            {
                _actionButtonsTranslation.BeginAnimation(TranslateTransform.YProperty, null);
                _isActionButtonsAnimationActive = false;
            }

            _actionButtonsTranslation.Y = 0;
        }

        /// <summary>
        /// Records a start position only for animated updates on a loaded control whose window
        /// content is a FrameworkElement; otherwise null, which later means no slide.
        /// </summary>
        private void CaptureActionButtonsTransitionStart(bool animateResize)
        {
            _actionButtonsTransitionStartY = null;

            if (!animateResize || !IsLoaded)
            {
                return;
            }

            if (Window.GetWindow(this)?.Content is not FrameworkElement content)
            {
                return;
            }

            var translation = ActionButtons.TranslatePoint(new Point(0, 0), content);
            _actionButtonsTransitionStartY = translation.Y;
        }

        /// <summary>
        /// Negative when the buttons moved down, positive when they moved up, 0 when not animating
        /// or nothing was captured.
        /// </summary>
        private double GetActionButtonsTransitionOffset(FrameworkElement content, double? transitionStartY, bool animateResize)
        {
            if (!animateResize || !transitionStartY.HasValue)
            {
                return 0;
            }

            var translation = ActionButtons.TranslatePoint(new Point(0, 0), content);
            return transitionStartY.Value - translation.Y;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateLayoutState(animateResize: false);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Bumping the version turns queued callbacks and pending completions from earlier
            // requests into no-ops.
            _resizeRequestVersion++;
            CancelPreparedResize();
            _actionButtonsTransitionStartY = null;

            var window = Window.GetWindow(this);
            if (window != null)
            {
                StopResizeAnimation(window);
            }
            else
            {
                // Without a window there is nothing to stop, so only the flag is cleared.
                _isResizeAnimationActive = false;
            }

            StopActionButtonsAnimation();
        }

        /// <summary>
        /// Adds the height of the first child of the template part named Container and the top and
        /// bottom border of its Border parent; if that sums to 0, falls back to window ActualHeight
        /// minus content ActualHeight, clamped at 0.
        /// </summary>
        private static double GetWindowChromeHeight(Window window, FrameworkElement content)
        {
            double chromeHeight = 0;
            if (window.Template.FindName("Container", window) is DockPanel container)
            {
                if (container.Children.Count > 0 && container.Children[0] is FrameworkElement titleBar)
                {
                    chromeHeight += titleBar.ActualHeight;
                }

                if (VisualTreeHelper.GetParent(container) is Border frame)
                {
                    chromeHeight += frame.BorderThickness.Top + frame.BorderThickness.Bottom;
                }
            }

            return chromeHeight > 0 ? chromeHeight : Math.Max(0, window.ActualHeight - content.ActualHeight);
        }

        private async void SaveButtonClicked(object sender, RoutedEventArgs e)
        {
            // IsLoaded is checked after the await because the form may have been unloaded while
            // the check ran.
            if (await RefusesSavingNowAsync() || !IsLoaded)
            {
                return;
            }

            SaveClicked?.Invoke(this, e);
        }

        /// <summary>
        /// Test raises its event without the RefusesSaving check.
        /// </summary>
        private void TestButtonClicked(object sender, RoutedEventArgs e)
        {
            TestClicked?.Invoke(this, e);
        }

        private async void ConnectButtonClicked(object sender, RoutedEventArgs e)
        {
            // Connect opens a workspace window: the free plan's limit is kept first.
            if (!Workspace.WorkspaceWindow.CanOpenAnotherWorkspace()) return;
            // Only reached if CanOpenAnotherWorkspace returned true; then the same check as Save
            // applies.
            if (await RefusesSavingNowAsync() || !IsLoaded)
            {
                return;
            }

            ConnectClicked?.Invoke(this, e);
        }

        /// <summary>
        /// False with no check set, true for a click arriving while a check is still running; the
        /// flag is reset in finally even if the check throws.
        /// </summary>
        private async Task<bool> RefusesSavingNowAsync()
        {
            if (RefusesSaving == null)
            {
                return false;
            }

            // A second click while the check is still running is ignored.
            if (_isCheckingRefusal)
            {
                return true;
            }

            _isCheckingRefusal = true;
            try
            {
                return await RefusesSaving();
            }
            finally
            {
                _isCheckingRefusal = false;
            }
        }

    }
}
