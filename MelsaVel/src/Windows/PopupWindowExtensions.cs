using System;
using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Windows
{
    /// <summary>
    /// Which side of its anchor a popup window opens on.
    /// </summary>
    public enum VerticalPopupPosition
    {
        Top,
        Bottom,
    }

    /// <summary>
    /// Opens a borderless window as a popup beside an element or a screen point, kept inside the
    /// work area: a popup that does not fit below goes above, and the other way round.
    /// </summary>
    public static class PopupWindowExtensions
    {
        /// <summary>
        /// Beside the anchor: under it (Bottom) or over it (Top), its left edge moved by
        /// horizontalOffset. The anchor's window becomes the owner.
        /// </summary>
        public static void ShowAt(this Window window, FrameworkElement anchor, double horizontalOffset = 0,
            VerticalPopupPosition position = VerticalPopupPosition.Bottom)
        {
            if (anchor == null || PresentationSource.FromVisual(anchor) == null)
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                window.Show();
                return;
            }
            var owner = Window.GetWindow(anchor);
            if (owner != null && owner != window && window.Owner == null)
            {
                window.Owner = owner;
            }
            var topLeft = ToDip(anchor, anchor.PointToScreen(new Point(0, 0)));
            var bottomRight = ToDip(anchor, anchor.PointToScreen(new Point(anchor.ActualWidth, anchor.ActualHeight)));
            Place(window, topLeft.X + horizontalOffset, topLeft.Y, bottomRight.Y, position);
        }

        /// <summary>
        /// At a point on the screen, in device-independent units: the popup's top (Bottom) or
        /// bottom (Top) edge on the point.
        /// </summary>
        public static void ShowAt(this Window window, Point screenPoint, double horizontalOffset = 0,
            VerticalPopupPosition position = VerticalPopupPosition.Bottom)
        {
            Place(window, screenPoint.X + horizontalOffset, screenPoint.Y, screenPoint.Y, position);
        }

        private static Point ToDip(Visual visual, Point devicePoint)
        {
            var source = PresentationSource.FromVisual(visual);
            return source?.CompositionTarget != null
                ? source.CompositionTarget.TransformFromDevice.Transform(devicePoint)
                : devicePoint;
        }

        /// <summary>
        /// The size is known only once the window has been laid out, so it is shown first and
        /// then moved into place.
        /// </summary>
        private static void Place(Window window, double left, double anchorTop, double anchorBottom, VerticalPopupPosition position)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = position == VerticalPopupPosition.Bottom ? anchorBottom : anchorTop;
            window.Show();
            window.UpdateLayout();

            var area = SystemParameters.WorkArea;
            var width = window.ActualWidth;
            var height = window.ActualHeight;
            double top;
            if (position == VerticalPopupPosition.Top)
            {
                top = anchorTop - height;
                if (top < area.Top && anchorBottom + height <= area.Bottom) top = anchorBottom;
            }
            else
            {
                top = anchorBottom;
                if (top + height > area.Bottom && anchorTop - height >= area.Top) top = anchorTop - height;
            }
            window.Top = Math.Max(area.Top, Math.Min(top, area.Bottom - height));
            window.Left = Math.Max(area.Left, Math.Min(left, area.Right - width));
            window.Activate();
        }
    }
}
