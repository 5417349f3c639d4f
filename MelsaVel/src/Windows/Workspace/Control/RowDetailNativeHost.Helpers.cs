using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class RowDetailNativeHost
    {
        /// <summary>
        /// Search matches are painted in translucent yellow (blended over the cell, so the text
        /// stays readable); the current match is opaque orange with dark text.
        /// </summary>
        private static readonly System.Drawing.Color MatchHighlightColor = System.Drawing.Color.FromArgb(110, 255, 214, 0);
        private static readonly System.Drawing.Color CurrentMatchHighlightColor = System.Drawing.Color.FromArgb(255, 255, 150, 50);
        private static readonly System.Drawing.Color CurrentMatchTextColor = System.Drawing.Color.FromArgb(255, 0, 0, 0);

        /// <summary>
        /// A cell's own scrollbar fades out after the pointer has left it for this long.
        /// </summary>
        private static readonly TimeSpan CellScrollbarIdleDelay = TimeSpan.FromMilliseconds(900);

        /// <summary>
        /// The slice of a large value the editor holds: its first character and its length.
        /// </summary>
        private readonly struct RawDocumentWindow
        {
            internal RawDocumentWindow(int start, int length)
            {
                Start = start;
                Length = length;
            }

            internal int Start { get; }
            internal int Length { get; }
        }

        private int ScaleDip(double value) => (int)Math.Round(value * Dpi / 96.0);

        // Win32 COLORREF is 0x00BBGGRR, regardless of Color.ToArgb() field order.
        private static int ColorRef(System.Drawing.Color color) => color.R | (color.G << 8) | (color.B << 16);

        /// <summary>
        /// The overlay mixed into the base by the given amount (0 keeps the base, 1 gives the
        /// overlay); the result is opaque.
        /// </summary>
        private static System.Drawing.Color BlendColor(System.Drawing.Color baseColor, System.Drawing.Color overlay, double amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            static int Mix(int from, int to, double fraction) => (int)Math.Round(from + (to - from) * fraction);
            return System.Drawing.Color.FromArgb(
                255,
                Mix(baseColor.R, overlay.R, amount),
                Mix(baseColor.G, overlay.G, amount),
                Mix(baseColor.B, overlay.B, amount));
        }

        /// <summary>
        /// Layout sums stop at int.MaxValue (or int.MinValue) instead of wrapping around.
        /// </summary>
        private static int SaturatingAdd(int left, int right)
        {
            long sum = (long)left + right;
            return sum > int.MaxValue ? int.MaxValue : sum < int.MinValue ? int.MinValue : (int)sum;
        }

        private static int LowWord(IntPtr value) => unchecked((int)(long)value) & 0xFFFF;

        /// <summary>
        /// The signed variants sign-extend each 16-bit half; pointer coordinates left of or above
        /// the window are negative.
        /// </summary>
        private static int LowWordSigned(IntPtr value) => unchecked((short)((long)value & 0xFFFF));

        private static int HighWordSigned(IntPtr value) => unchecked((short)(((long)value >> 16) & 0xFFFF));

        private static ModifierKeys GetModifiers()
        {
            ModifierKeys modifiers = ModifierKeys.None;
            if ((NativeMethods.GetKeyState(NativeMethods.VkShift) & 0x8000) != 0)
                modifiers |= ModifierKeys.Shift;
            if ((NativeMethods.GetKeyState(NativeMethods.VkControl) & 0x8000) != 0)
                modifiers |= ModifierKeys.Control;
            if ((NativeMethods.GetKeyState(NativeMethods.VkMenu) & 0x8000) != 0)
                modifiers |= ModifierKeys.Alt;
            if ((NativeMethods.GetKeyState(NativeMethods.VkLWin) & 0x8000) != 0 ||
                (NativeMethods.GetKeyState(NativeMethods.VkRWin) & 0x8000) != 0)
                modifiers |= ModifierKeys.Windows;
            return modifiers;
        }

        private void QueueNativeClipRegionUpdate()
        {
            // The pending flag folds many requests into one deferred update.
            if (NativeHandle == IntPtr.Zero || NativeClipUpdatePending
                || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;
            NativeClipUpdatePending = true;
            // Render priority runs after layout has settled, so the ancestors' clips are current.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                NativeClipUpdatePending = false;
                if (NativeHandle != IntPtr.Zero)
                    UpdateNativeClipRegion();
            }));
        }

        /// <summary>
        /// The native window draws over WPF content, so it is clipped to the part of the host
        /// its clipping ancestors (a scroll viewer, a collapsed pane) leave visible.
        /// </summary>
        private void UpdateNativeClipRegion()
        {
            if (NativeHandle == IntPtr.Zero || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            var visibleBounds = new Rect(0, 0, ActualWidth, ActualHeight);
            for (DependencyObject parent = VisualTreeHelper.GetParent(this);
                 parent != null && !visibleBounds.IsEmpty;
                 parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is not UIElement parentElement)
                    continue;
                try
                {
                    var transform = parentElement.TransformToDescendant(this);
                    if (transform == null)
                        continue;
                    if (parentElement.ClipToBounds)
                        visibleBounds.Intersect(transform.TransformBounds(new Rect(new Point(0, 0), parentElement.RenderSize)));
                    if (parentElement.Clip != null)
                        visibleBounds.Intersect(transform.TransformBounds(parentElement.Clip.Bounds));
                }
                catch (InvalidOperationException)
                {
                    // The ancestry is changing; the next presentation pass computes it again.
                }
            }

            var dpiTransform = Matrix.Identity;
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
                dpiTransform = source.CompositionTarget.TransformToDevice;
            var deviceBounds = visibleBounds.IsEmpty ? Rect.Empty : Rect.Transform(visibleBounds, dpiTransform);

            int width = ClientWidth;
            int height = ClientHeight;
            if ((width <= 0 || height <= 0) && NativeMethods.GetClientRect(NativeHandle, out var clientRectangle))
            {
                width = Math.Max(0, clientRectangle.Right - clientRectangle.Left);
                height = Math.Max(0, clientRectangle.Bottom - clientRectangle.Top);
            }
            if (width <= 0 || height <= 0)
                return;

            // Edges round inward; a 0.01 tolerance keeps float noise from trimming a pixel.
            int left = deviceBounds.IsEmpty || deviceBounds.Left <= 0.01
                ? 0 : Math.Max(0, Math.Min(width, (int)Math.Ceiling(deviceBounds.Left)));
            int top = deviceBounds.IsEmpty || deviceBounds.Top <= 0.01
                ? 0 : Math.Max(0, Math.Min(height, (int)Math.Ceiling(deviceBounds.Top)));
            int right = deviceBounds.IsEmpty
                ? 0
                : deviceBounds.Right >= width - 0.01 ? width : Math.Max(left, Math.Min(width, (int)Math.Floor(deviceBounds.Right)));
            int bottom = deviceBounds.IsEmpty
                ? 0
                : deviceBounds.Bottom >= height - 0.01 ? height : Math.Max(top, Math.Min(height, (int)Math.Floor(deviceBounds.Bottom)));
            var region = System.Drawing.Rectangle.FromLTRB(left, top, right, bottom);
            // SetWindowRgn repaints, so the region is applied only when it changes.
            if (NativeClipInitialized && region == NativeClipRectangle
                && width == NativeClipClientWidth && height == NativeClipClientHeight)
                return;

            // Nothing clipped: a null region removes any window region.
            bool clipped = left != 0 || top != 0 || right != width || bottom != height;
            var windowRegion = clipped ? NativeMethods.CreateRectRgn(left, top, right, bottom) : IntPtr.Zero;
            if (clipped && windowRegion == IntPtr.Zero)
                return;
            // The system owns the region once SetWindowRgn succeeds.
            if (!NativeMethods.SetWindowRgn(NativeHandle, windowRegion, true))
            {
                if (windowRegion != IntPtr.Zero)
                    NativeMethods.DeleteObject(windowRegion);
                return;
            }
            NativeClipRectangle = region;
            NativeClipClientWidth = width;
            NativeClipClientHeight = height;
            NativeClipInitialized = true;
        }
    }
}
