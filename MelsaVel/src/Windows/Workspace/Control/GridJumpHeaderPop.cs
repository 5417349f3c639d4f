/*
 * Shows a short-lived yellow badge with a column's header title over a TableContentV4 grid, pulses
 * it once, then fades it out and closes it. Show first closes any earlier badge and asks the grid
 * for the header rectangle and title. It then measures the badge, wraps it in a padded transparent
 * root and opens a Popup centred on the header. The static current field holds the one open popup,
 * and the timer and fade callbacks check it so an older badge never closes a newer one.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace.Control {
  internal static class GridJumpHeaderPop {
    [DllImport("user32.dll")]
    static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    /// <summary>
    /// Extended-style index plus the flags that let mouse input pass through the popup window and
    /// keep it from being activated.
    /// </summary>
    const int GwlExStyle = -20, WsExTransparent = 0x20, WsExNoActivate = 0x08000000;

    static Popup? current;

    internal static void Show(TableContentV4 grid, int column) {
      // Closing first keeps at most one badge open, even when Show is called in quick succession.
      Close();
      if (!grid.IsLoaded || !grid.IsVisible) return;
      // Nothing is shown when the grid yields no header rectangle for this column.
      if (!grid.TryJumpHeaderTitle(column, out var rect, out var title, out var textWidth)) return;
      // MaxWidth is the text width rounded up plus 2, capped at the header width and never below
      // 1. For example, a width of 57.3 in a 40-wide header gives 40, so the ellipsis trims the
      // title.
      var block = new TextBlock {
        Text = title,
        FontFamily = new FontFamily(grid.FontFamilyName),
        FontSize = grid.FontSizeDip,
        FontStyle = grid.WpfFontStyle,
        FontWeight = grid.WpfFontWeight,
        Foreground = System.Windows.Media.Brushes.Black,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxWidth = Math.Max(1, Math.Min(Math.Ceiling(textWidth) + 2, rect.Width)),
        SnapsToDevicePixels = true,
      };
      TextOptions.SetTextFormattingMode(block, TextFormattingMode.Display);
      var content = new Border {
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xE8, 0x00)),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(4, 1, 4, 1),
        Child = block,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
        Effect = new DropShadowEffect {
          Color = System.Windows.Media.Colors.Black, Opacity = 0.35, BlurRadius = 4, ShadowDepth = 1, Direction = 270,
        },
      };
      // Measuring with unbounded space gives the badge's natural size, which the root is sized
      // from.
      content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
      var size = content.DesiredSize;
      // For an 80x20 badge the margin is ceil(16)+6=22 per side, so the root is 124x64. The 1.35
      // pulse adds only 14 per side, leaving room for the shadow.
      var margin = Math.Ceiling(Math.Max(size.Width, size.Height) * 0.2) + 6;
      var root = new Grid {
        Width = size.Width + margin * 2,
        Height = size.Height + margin * 2,
        IsHitTestVisible = false,
        Background = System.Windows.Media.Brushes.Transparent,
      };
      root.Children.Add(content);
      var scale = new ScaleTransform(1, 1);
      content.RenderTransform = scale;
      // With relative placement, the offsets are measured from the grid's top-left, so they centre
      // the root over the header rectangle.
      var popup = new Popup {
        AllowsTransparency = true,
        Placement = PlacementMode.Relative,
        PlacementTarget = grid,
        StaysOpen = true,
        Focusable = false,
        IsHitTestVisible = false,
        PopupAnimation = PopupAnimation.None,
        Child = root,
        HorizontalOffset = rect.X + rect.Width / 2 - root.Width / 2,
        VerticalOffset = rect.Y + rect.Height / 2 - root.Height / 2,
      };
      // The popup's window handle exists only once it is open, so the extended styles are applied
      // here.
      popup.Opened += (_, _) => {
        if (PresentationSource.FromVisual(root) is HwndSource src) {
          var exStyle = GetWindowLong(src.Handle, GwlExStyle);
          SetWindowLong(src.Handle, GwlExStyle, exStyle | WsExTransparent | WsExNoActivate);
        }
      };
      current = popup;
      popup.IsOpen = true;
      var pulse = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(.25) };
      pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
      // The scale peaks at 1.35 at 45% of 0.25 s, about 0.11 s, and then eases back to 1.
      pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1.35, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.25 * 0.45)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
      pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.25)), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
      scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
      scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
      var timer = new DispatcherTimer(DispatcherPriority.Normal, grid.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
      timer.Tick += (_, _) => {
        timer.Stop();
        // If a later Show or Close replaced this popup, the fade is skipped.
        if (!ReferenceEquals(current, popup)) return;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(.3));
        // This is checked again because a new badge may open during the 0.3 s fade.
        fade.Completed += (_, _) => { if (ReferenceEquals(current, popup)) { Close(); } };
        root.BeginAnimation(UIElement.OpacityProperty, fade);
      };
      timer.Start();
    }

    internal static void Close() {
      if (current is null) {
        return;
      }
      current.IsOpen = false;
      current = null;
    }
  }
}
