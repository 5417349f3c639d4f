/*
 * Acts as a custom title bar drawn inside a Window's template. It exposes styling and status
 * dependency properties for that template to bind to, and it wires the template's close, minimize,
 * maximize and restore buttons to the templated parent Window. OnApplyTemplate finds the named
 * template parts, hooks their Click events and the window's SizeChanged, and keeps the
 * maximize/restore pair in step with the window state through UpdateStateButtons. The mouse
 * handlers share RestoreIfMove, MouseDownPosition and IsTitleLeftMouseDown. Pressing on a
 * maximized window arms a restore, and moving past a small threshold restores the window under the
 * cursor and starts DragMove. A press on the bar that is released without any drag reports a title
 * click to a WorkspaceWindow parent.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Nearly every handler reads TemplatedParent as a Window and does nothing otherwise, so the
    /// control only acts when it is part of a Window's template.
    /// </summary>
    public class TitleBar : System.Windows.Controls.Control
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(TitleBar));

        public static readonly DependencyProperty HasSeparatorProperty =
            DependencyProperty.Register(nameof(HasSeparator), typeof(bool), typeof(TitleBar));

        /// <summary>
        /// Registered as an inheriting attached property with a default of true, so a value set on
        /// an ancestor flows down to the TitleBar. Every change runs WindowButtonVisibilityChanged,
        /// which re-applies UpdateStateButtons.
        /// </summary>
        public static readonly DependencyProperty ShowMinimizeButtonProperty =
            DependencyProperty.RegisterAttached(
                nameof(ShowMinimizeButton),
                typeof(bool),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits, WindowButtonVisibilityChanged));


        /// <summary>
        /// When false, UpdateStateButtons hides both MaxButton and RestoreButton, whatever the
        /// window state.
        /// </summary>
        public static readonly DependencyProperty ShowMaximizeButtonProperty =
            DependencyProperty.RegisterAttached(
                nameof(ShowMaximizeButton),
                typeof(bool),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits, WindowButtonVisibilityChanged));

        public static readonly DependencyProperty TitleMarginProperty =
            DependencyProperty.Register("TitleMargin", typeof(Thickness), typeof(TitleBar));

        public static readonly DependencyProperty TitleFontProperty =
            DependencyProperty.Register("TitleFont", typeof(FontFamily), typeof(TitleBar));

        public static readonly DependencyProperty TitleProgressProperty =
            DependencyProperty.Register("TitleProgress", typeof(double), typeof(TitleBar));
        public static readonly DependencyProperty UseWorkspaceStatusBarProperty =
            DependencyProperty.Register(nameof(UseWorkspaceStatusBar), typeof(bool), typeof(TitleBar), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsDisconnectedProperty =
            DependencyProperty.Register(nameof(IsDisconnected), typeof(bool), typeof(TitleBar), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsReconnectingProperty =
            DependencyProperty.Register(nameof(IsReconnecting), typeof(bool), typeof(TitleBar), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty ProgressBarStyleProperty =
            DependencyProperty.Register(nameof(ProgressBarStyle), typeof(int), typeof(TitleBar), new FrameworkPropertyMetadata(0));

        /// <summary>
        /// The three left-side visibilities all start Collapsed; only the template gives them
        /// meaning.
        /// </summary>
        public static readonly DependencyProperty WorkspaceTitleBarLeftVisibilityProperty =
            DependencyProperty.Register(
                nameof(WorkspaceTitleBarLeftVisibility),
                typeof(Visibility),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty MetricsTitleBarLeftVisibilityProperty =
            DependencyProperty.Register(
                nameof(MetricsTitleBarLeftVisibility),
                typeof(Visibility),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty DiagramTitleBarLeftVisibilityProperty =
            DependencyProperty.Register(
                nameof(DiagramTitleBarLeftVisibility),
                typeof(Visibility),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty StatusBackgroundProperty =
            DependencyProperty.Register(
                nameof(StatusBackground),
                typeof(Brush),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(Brushes.Transparent));

        public static readonly DependencyProperty StatusForegroundProperty =
            DependencyProperty.Register(
                nameof(StatusForeground),
                typeof(Brush),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(Brushes.Black));

        public static readonly DependencyProperty StatusColorDisplayIndexProperty =
            DependencyProperty.Register(
                nameof(StatusColorDisplayIndex),
                typeof(int),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(0));

        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty NetworkTrafficProperty =
            DependencyProperty.Register(
                nameof(NetworkTraffic),
                typeof(string),
                typeof(TitleBar),
                new FrameworkPropertyMetadata(""));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public bool HasSeparator
        {
            get { return (bool)GetValue(HasSeparatorProperty); }
            set { SetValue(HasSeparatorProperty, value); }
        }

        public bool ShowMinimizeButton
        {
            get => (bool)GetValue(ShowMinimizeButtonProperty);
            set => SetValue(ShowMinimizeButtonProperty, value);
        }

        public bool ShowMaximizeButton
        {
            get => (bool)GetValue(ShowMaximizeButtonProperty);
            set => SetValue(ShowMaximizeButtonProperty, value);
        }

        /// <summary>
        /// The static Get/Set pair follows the attached-property convention, so XAML can set
        /// TitleBar.ShowMinimizeButton on elements other than a TitleBar.
        /// </summary>
        public static bool GetShowMinimizeButton(DependencyObject target)
        {
            return (bool)target.GetValue(ShowMinimizeButtonProperty);
        }

        public static void SetShowMinimizeButton(DependencyObject target, bool value)
        {
            target.SetValue(ShowMinimizeButtonProperty, value);
        }

        public static bool GetShowMaximizeButton(DependencyObject target)
        {
            return (bool)target.GetValue(ShowMaximizeButtonProperty);
        }

        public static void SetShowMaximizeButton(DependencyObject target, bool value)
        {
            target.SetValue(ShowMaximizeButtonProperty, value);
        }

        public Thickness TitleMargin
        {
            get => (Thickness)GetValue(TitleMarginProperty);
            set => SetValue(TitleMarginProperty, value);
        }

        public FontFamily TitleFont
        {
            get => (FontFamily)GetValue(TitleFontProperty);
            set => SetValue(TitleFontProperty, value);
        }

        public double TitleProgress
        {
            get => (double)GetValue(TitleProgressProperty);
            set => SetValue(TitleProgressProperty, value);
        }

        public bool UseWorkspaceStatusBar
        {
            get => (bool)GetValue(UseWorkspaceStatusBarProperty);
            set => SetValue(UseWorkspaceStatusBarProperty, value);
        }

        public bool IsDisconnected
        {
            get => (bool)GetValue(IsDisconnectedProperty);
            set => SetValue(IsDisconnectedProperty, value);
        }

        public bool IsReconnecting
        {
            get => (bool)GetValue(IsReconnectingProperty);
            set => SetValue(IsReconnectingProperty, value);
        }

        public int ProgressBarStyle
        {
            get => (int)GetValue(ProgressBarStyleProperty);
            set => SetValue(ProgressBarStyleProperty, value);
        }

        public System.Windows.Visibility WorkspaceTitleBarLeftVisibility
        {
            get => (System.Windows.Visibility)GetValue(WorkspaceTitleBarLeftVisibilityProperty);
            set => SetValue(WorkspaceTitleBarLeftVisibilityProperty, value);
        }

        public System.Windows.Visibility MetricsTitleBarLeftVisibility
        {
            get => (System.Windows.Visibility)GetValue(MetricsTitleBarLeftVisibilityProperty);
            set => SetValue(MetricsTitleBarLeftVisibilityProperty, value);
        }

        public System.Windows.Visibility DiagramTitleBarLeftVisibility
        {
            get => (System.Windows.Visibility)GetValue(DiagramTitleBarLeftVisibilityProperty);
            set => SetValue(DiagramTitleBarLeftVisibilityProperty, value);
        }

        public Brush StatusBackground
        {
            get => (Brush)GetValue(StatusBackgroundProperty);
            set => SetValue(StatusBackgroundProperty, value);
        }

        public Brush StatusForeground
        {
            get => (Brush)GetValue(StatusForegroundProperty);
            set => SetValue(StatusForegroundProperty, value);
        }

        public int StatusColorDisplayIndex
        {
            get => (int)GetValue(StatusColorDisplayIndexProperty);
            set => SetValue(StatusColorDisplayIndexProperty, value);
        }

        public string NetworkTraffic
        {
            get => (string)GetValue(NetworkTrafficProperty);
            set => SetValue(NetworkTrafficProperty, value);
        }

        /// <summary>
        /// Holds the Border found as "TitleContainer" in the current template, so its SizeChanged
        /// handler can be removed when a new template is applied.
        /// </summary>
        private Border? _statusBar;

        public override void OnApplyTemplate()
        {
            // Detaching before the new template's parts are looked up keeps the old template's
            // border from still receiving clip updates.
            if (_statusBar != null)
            {
                _statusBar.SizeChanged -= StatusBar_SizeChanged;
                _statusBar = null;
            }

            base.OnApplyTemplate();
            // FindName gives null when the template lacks a part, and the as cast gives null for a
            // non-Button. Every later use of these properties checks for null.
            CloseButton = Template.FindName("CloseButton", this) as Button;
            MinButton = Template.FindName("MinButton", this) as Button;
            MaxButton = Template.FindName("MaxButton", this) as Button;
            RestoreButton = Template.FindName("RestoreButton", this) as Button;

            // The button visibilities are synced at once to the current state. Removing the
            // SizeChanged handler before adding it keeps a repeated OnApplyTemplate from
            // subscribing twice. SizeChanged is the only window event hooked, so it is what
            // re-syncs the buttons after state changes made elsewhere.
            if (this.TemplatedParent is Window window)
            {
                UpdateStateButtons(window);

                window.SizeChanged -= WindowSizeChanged;
                window.SizeChanged += WindowSizeChanged;
            }

            if (CloseButton != null)
            {
                CloseButton.Click += CloseButtonClick;
            }

            if (MinButton != null)
            {
                MinButton.Click += MinButtonClick;
            }

            if (MaxButton != null)
            {
                MaxButton.Click += MaxButtonClick;
            }

            // RestoreWindowStyle toggles the state exactly as MaxButtonClick does, so either
            // button flips between maximized and normal.
            if (RestoreButton != null)
            {
                RestoreButton.Click += RestoreWindowStyle;
            }

            // The clip is applied at once as well as on resize. If the border is not yet measured,
            // UpdateStatusBarClip clears the clip, and the first SizeChanged sets it.
            _statusBar = Template.FindName("TitleContainer", this) as Border;
            if (_statusBar != null)
            {
                _statusBar.SizeChanged += StatusBar_SizeChanged;
                UpdateStatusBarClip(_statusBar);
            }
        }

        private void StatusBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is Border border)
            {
                UpdateStatusBarClip(border);
            }
        }

        /// <summary>
        /// Recomputes the rounded clip from the border's current actual size.
        /// </summary>
        private static void UpdateStatusBarClip(Border border)
        {
            double width = border.ActualWidth;
            double height = border.ActualHeight;

            // A border with no size yet gets no clip at all, instead of a zero-sized rectangle.
            if (width <= 0 || height <= 0)
            {
                border.Clip = null;
                return;
            }

            // Only the bottom-left radius is read, and it is used for every corner. For example, a
            // 400×40 border with bottom-left radius 8 gets a 400×40 clip rounded by 8 on all
            // corners, while a bottom-left radius of 0 gives radius 19.
            double radius = border.CornerRadius.BottomLeft;
            if (radius <= 0)
            {
                radius = 19; // Fallback radius
            }

            border.Clip = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
        }

        private void WindowSizeChanged(object sender, EventArgs e)
        {
            if (this.TemplatedParent is Window window)
            {
                UpdateStateButtons(window);
            }
        }

        /// <summary>
        /// These are filled by OnApplyTemplate and stay null when the template has no matching
        /// part.
        /// </summary>
        private Button? CloseButton { get; set; }
        private Button? MaxButton { get; set; }
        private Button? MinButton { get; set; }
        private Button? RestoreButton { get; set; }

        /// <summary>
        /// Is null when the control is not templated by a Window; the mouse handlers and the static
        /// property callback rely on this.
        /// </summary>
        private Window? window => this.TemplatedParent as Window;

        /// <summary>
        /// Overriding the default style key makes WPF look up the theme style keyed to TitleBar,
        /// which supplies the template and its named parts.
        /// </summary>
        static TitleBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));
        }

        /// <summary>
        /// The handlers are attached to the control itself, so they see presses from template
        /// children that leave the event unhandled; e.OriginalSource tells which element was hit.
        /// </summary>
        public TitleBar()
        {
            MouseLeftButtonDown += OnTitleBarLeftButtonDown;
            MouseLeftButtonUp += OnTitleBarLeftButtonUp;
            MouseMove += OnTitleBarMouseMove;
        }

        /// <summary>
        /// Only Borders with these two names count as the bar's surface for reporting a title
        /// click.
        /// </summary>
        static bool IsTitleDragSurface(Border border)
        {
            return border.Name == "TitleContainer" || border.Name == "ClassicTitleContainer";
        }

        /// <summary>
        /// A single click on a title surface arms IsTitleLeftMouseDown. A double click toggles
        /// maximize only when ResizeMode is exactly CanResize, so CanResizeWithGrip falls through
        /// to the else branch. That branch, also reached by the first click of a double click,
        /// records the press point on a maximized window so the next move can restore it.
        /// </summary>
        private void OnTitleBarLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (window == null) return;

            if (e.ClickCount == 1 && e.OriginalSource is Border border && IsTitleDragSurface(border))
            {
                IsTitleLeftMouseDown = true;
            }

            if (e.ClickCount == 2 && window.ResizeMode == ResizeMode.CanResize)
            {
                MaxButtonClick(sender, e);
            }
            else
            {
                if (window.WindowState == WindowState.Maximized)
                {
                    MouseDownPosition = e.GetPosition(this);
                    RestoreIfMove = true;
                }
            }
        }

        /// <summary>
        /// Reports the title click if a press is still armed, then drops any pending restore, so a
        /// later move with a new press starts clean.
        /// </summary>
        private void OnTitleBarLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsTitleLeftMouseDown)
            {
                FireTitleTouchEvent();
            }

            MouseDownPosition = null;
            RestoreIfMove = false;
        }

        /// <summary>
        /// If the button is already up, a still-armed press is reported here, covering a release
        /// seen only as a move. While the button is held, each move first restores a maximized
        /// window if needed, then disarms the click and calls DragMove.
        /// </summary>
        private void OnTitleBarMouseMove(object sender, MouseEventArgs e)
        {
            if (window == null || e.MouseDevice.LeftButton != MouseButtonState.Pressed)
            {
                if (IsTitleLeftMouseDown && e.LeftButton != MouseButtonState.Pressed)
                {
                    FireTitleTouchEvent();
                }
                return;
            }

            // Restores the window so it comes back centred horizontally on the cursor. For
            // example, with the cursor at screen X 1500 and a restored width of 800, left is 1100.
            // With the cursor at X 1800, left would be 1400, and 1400 + 800 exceeds a working area
            // of X 0 and width 1920, so left becomes 1120.
            if (RestoreIfMove && IsMouseMovingWhilePressing(e))
            {
                MouseDownPosition = null;
                RestoreIfMove = false;

                Point mouseOnTitle = e.GetPosition(this);
                Point point = ScreenUtils.GetActualFromPointInScreen(this.PointToScreen(mouseOnTitle));
                Rect area = ScreenUtils.WorkingAreaAt(point);

                double left = point.X;
                double width = window.RestoreBounds.Width;
                double posLeftMinusWidth = left - width / 2;
                double top = point.Y;

                if (posLeftMinusWidth + width > area.X + area.Width)
                {
                    posLeftMinusWidth = area.X + area.Width - width;
                }

                window.Left = posLeftMinusWidth;
                // Subtracting the cursor's Y within the bar keeps the cursor at the same height in
                // the title bar after the restore.
                window.Top = top - mouseOnTitle.Y;

                // A COMException from the state change is ignored, and the DragMove below still
                // runs.
                try
                {
                    window.WindowState = WindowState.Normal;
                }
                catch (COMException) { }
            }

            // A move with the button held counts as a drag, so no title click is reported for this
            // press.
            IsTitleLeftMouseDown = false;
            try { window.DragMove(); } catch { }
        }

        /// <summary>
        /// Returns false when no press point was recorded, which is the case unless the window was
        /// maximized at press time. Otherwise it is true once either axis moves more than
        /// MinimumMovingThreshold from the press: from (100,10), (103,10) is not enough, but
        /// (104,10) is.
        /// </summary>
        private bool IsMouseMovingWhilePressing(MouseEventArgs e)
        {
            if (!MouseDownPosition.HasValue) return false;
            Point oldPoint = MouseDownPosition.Value;
            Point currentPoint = e.GetPosition(this);
            return Math.Abs(oldPoint.X - currentPoint.X) > MinimumMovingThreshold ||
                   Math.Abs(oldPoint.Y - currentPoint.Y) > MinimumMovingThreshold;
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.TemplatedParent is Window window)
            {
                window.Close();
            }
        }

        private void MinButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.TemplatedParent is Window window)
            {
                try { window.WindowState = WindowState.Minimized; } catch (COMException) { }
            }
        }

        /// <summary>
        /// Also called from a double click on the bar. UpdateStateButtons runs even if the state
        /// change threw, so the buttons follow the window's actual state.
        /// </summary>
        private void MaxButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.TemplatedParent is Window window)
            {
                try
                {
                    if (window.WindowState == WindowState.Maximized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    else
                    {
                        window.WindowState = WindowState.Maximized;
                    }
                }
                catch (COMException) { }
                UpdateStateButtons(window);
            }
        }

        private void RestoreWindowStyle(object sender, RoutedEventArgs e)
        {
            if (this.TemplatedParent is Window window)
            {
                try
                {
                    if (window.WindowState == WindowState.Maximized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    else
                    {
                        window.WindowState = WindowState.Maximized;
                    }
                }
                catch (COMException) { }
                UpdateStateButtons(window);
            }
        }

        /// <summary>
        /// Only the window's state is read. With the maximize button allowed, exactly one of Max
        /// and Restore is visible: Restore when maximized, Max otherwise, including when minimized.
        /// </summary>
        private void UpdateStateButtons(Window window)
        {
            if (MinButton != null)
            {
                MinButton.Visibility = ShowMinimizeButton ? Visibility.Visible : Visibility.Collapsed;
            }

            if (!ShowMaximizeButton)
            {
                if (MaxButton != null)
                {
                    MaxButton.Visibility = Visibility.Collapsed;
                }
                if (RestoreButton != null)
                {
                    RestoreButton.Visibility = Visibility.Collapsed;
                }
                return;
            }

            if (window.WindowState == WindowState.Maximized)
            {
                if (MaxButton != null) MaxButton.Visibility = Visibility.Collapsed;
                if (RestoreButton != null) RestoreButton.Visibility = Visibility.Visible;
                return;
            }

            if (MaxButton != null) MaxButton.Visibility = Visibility.Visible;
            if (RestoreButton != null) RestoreButton.Visibility = Visibility.Collapsed;
            return;
        }

        /// <summary>
        /// Shared by both attached properties. Because the values inherit, other elements may also
        /// raise this callback, but only a TitleBar inside a Window acts on it.
        /// </summary>
        private static void WindowButtonVisibilityChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (target is TitleBar titleBar)
            {
                var window = titleBar.window;
                if (window != null)
                {
                    titleBar.UpdateStateButtons(window);
                }
            }
        }

        /// <summary>
        /// Set by a press on a maximized window; cleared on release or once the restore in
        /// OnTitleBarMouseMove runs.
        /// </summary>
        private bool RestoreIfMove = false;

        /// <summary>
        /// Armed by a single press on a title surface; cleared by a drag move or by
        /// FireTitleTouchEvent.
        /// </summary>
        private bool IsTitleLeftMouseDown = false;

        /// <summary>
        /// Clears the flag first, so the button-up path and the released-move path report at most
        /// once per press. The event goes only to a WorkspaceWindow parent.
        /// </summary>
        private void FireTitleTouchEvent()
        {
            IsTitleLeftMouseDown = false;

            if (window is WorkspaceWindow ws)
            {
                ws.TitleClicked();
            }
        }

        /// <summary>
        /// Measured in the units of e.GetPosition(this), relative to the title bar.
        /// </summary>
        private double MinimumMovingThreshold = 3;

        /// <summary>
        /// Holds the press point only while a restore-on-move is pending, and is null otherwise.
        /// </summary>
        private Point? MouseDownPosition;
    }
}
