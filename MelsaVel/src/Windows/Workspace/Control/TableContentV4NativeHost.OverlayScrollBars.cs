/*
 * Paints and animates overlay scroll bars that fade in while the pointer is near, widen while
 * hovered and fade out after an idle period, and also draws a few other body and header extras.
 * Pointer moves go through UpdateOverlayPointer, which sets opacity and expansion targets;
 * StartOverlayAnimation then steps the current values toward those targets once per WPF render
 * frame until they match, and DrawScrollBars reads them on each repaint. Bar, button, track and
 * thumb rectangles are all computed on demand from the client size, offsets and the always-visible
 * mode. Body text is first queued by QueueBodyText and later drawn in one batch by
 * DrawBodyTextCommands.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;

namespace MelsaVel.Source.Windows.Workspace.Control
{
  internal sealed partial class TableContentV4NativeHost
  {
    /// <summary>
    /// Returns null if the image resource is missing or cannot be decoded, so callers must handle a
    /// missing bitmap.
    /// </summary>
    private static Bitmap LoadResourceBitmap(string fileName)
    {
      try
      {
        StreamResourceInfo resourceInfo = Application.GetResourceStream(new Uri("/MelsaVel;component/Images/" + fileName, UriKind.Relative));
        if (resourceInfo?.Stream == null)
        {
          return null;
        }

        // A GDI+ Bitmap built from a stream needs that stream for its whole lifetime, so a copy is
        // returned and both the stream and the first bitmap can be disposed here.
        using (resourceInfo.Stream)
        using (Bitmap original = new Bitmap(resourceInfo.Stream))
        {
          return new Bitmap(original);
        }
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// True when the behaviour settings force the bars on, or when the owner asks for them and the
    /// behaviour does not force auto-hide.
    /// </summary>
    private bool OverlayScrollBarsAlwaysVisible => OverlayScrollBarBehavior.AlwaysShowScrollBars || (Owner.AlwaysShowScrollBars && !OverlayScrollBarBehavior.AutoHideScrollBars);
    /// <summary>
    /// A bar that has faded below 5% opacity stops taking pointer input unless a drag is in
    /// progress, so a nearly invisible bar does not capture clicks.
    /// </summary>
    private bool VerticalOverlayInteractive => OverlayVerticalOpacity > 0.05 || Drag != DragMode.None;
    private bool HorizontalOverlayInteractive => OverlayHorizontalOpacity > 0.05 || Drag != DragMode.None;

    private void DrawScrollBars(Graphics graphics, TableContentV4Palette palette)
    {
      // A bar at zero opacity is fully faded and is skipped entirely.
      if (HasVerticalScrollBar && OverlayVerticalOpacity > 0.0)
      {
        DrawOverlayScrollBar(graphics, palette, true, OverlayVerticalOpacity);
      }

      if (HasHorizontalScrollBar && OverlayHorizontalOpacity > 0.0)
      {
        DrawOverlayScrollBar(graphics, palette, false, OverlayHorizontalOpacity);
      }
    }

    private void DrawOverlayScrollBar(Graphics graphics, TableContentV4Palette palette, bool vertical, double opacityPhase)
    {
      // Opacity and expansion are stored as linear 0..1 phases; easing is applied only here, at
      // draw time, so the animation code can step them linearly.
      double backgroundOpacity = OverlayScrollBarBehavior.EaseInOut(opacityPhase);
      double expansion = OverlayScrollBarBehavior.EaseInOut(OverlayExpansion);
      Color thumb = palette.OverlayScrollBarThumb;
      // The thumb depends only on opacity, while the arrows and track are also scaled by
      // expansion, so a collapsed bar shows only a thin thumb; e.g. thumb alpha 200 at eased
      // opacity 0.5 and expansion 0 gives thumbA 100 and arrowA 0.
      int thumbA = (int)Math.Round(thumb.A * backgroundOpacity);
      int arrowA = (int)Math.Round((double)thumb.A * backgroundOpacity * expansion);
      Color track = palette.OverlayScrollBarTrack;
      int trackA = (int)Math.Round((double)track.A * backgroundOpacity * expansion);
      int narrowPx = Math.Max(1, ScaleDip(2.0));
      int widePx = Math.Max(narrowPx, ScaleDip(6.0));
      // The thumb thickness moves linearly from narrow to wide; if narrowPx is 2 and widePx is 6,
      // an eased expansion of 0.5 gives 4.
      float barPx = narrowPx + (widePx - narrowPx) * (float)expansion;
      int rightInsetPx = ScaleDip(3.0);
      // Centre line of the fully widened thumb, measured from the bar's far edge, so the arrows
      // stay lined up with the thumb as it grows.
      float arrowThumbCenter = (vertical ? VerticalScrollBounds.Right : HorizontalScrollBounds.Bottom) - rightInsetPx - widePx / 2f;

      // The state is saved and restored so the smoothing, pixel offset and compositing changes
      // below do not leak into later painting.
      System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
      try
      {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.CompositingMode = CompositingMode.SourceOver;
        using SolidBrush trackBrush = new SolidBrush(Color.FromArgb(trackA, track.R, track.G, track.B));
        using SolidBrush thumbBrush = new SolidBrush(Color.FromArgb(thumbA, thumb.R, thumb.G, thumb.B));
        using SolidBrush arrowBrush = new SolidBrush(Color.FromArgb(arrowA, thumb.R, thumb.G, thumb.B));
        if (vertical)
        {
          Rectangle barRect = VerticalScrollBounds;
          if (trackA > 0)
          {
            FillRoundedRectangle(graphics, trackBrush, barRect);
          }

          if (arrowA > 0)
          {
            FillArrow(graphics, arrowBrush, VerticalDecrementButtonBounds, ArrowDirection.Up, arrowThumbCenter);
            FillArrow(graphics, arrowBrush, VerticalIncrementButtonBounds, ArrowDirection.Down, arrowThumbCenter);
          }

          Rectangle thumbRect = VerticalThumbBounds;
          if (!thumbRect.IsEmpty)
          {
            // The thumb is anchored at the inset from the bar's right edge, so widening moves its
            // left side; its length is at least barPx so a very short thumb still renders as a
            // round shape.
            FillRoundedRectangle(graphics, thumbBrush, new RectangleF(barRect.Right - rightInsetPx - barPx, thumbRect.Top, barPx, Math.Max(barPx, thumbRect.Height)));
          }
        }
        else
        {
          Rectangle barRect = HorizontalScrollBounds;
          if (trackA > 0)
          {
            FillRoundedRectangle(graphics, trackBrush, barRect);
          }

          if (arrowA > 0)
          {
            FillArrow(graphics, arrowBrush, HorizontalDecrementButtonBounds, ArrowDirection.Left, arrowThumbCenter);
            FillArrow(graphics, arrowBrush, HorizontalIncrementButtonBounds, ArrowDirection.Right, arrowThumbCenter);
          }

          Rectangle thumbRect = HorizontalThumbBounds;
          if (!thumbRect.IsEmpty)
          {
            FillRoundedRectangle(graphics, thumbBrush, new RectangleF(thumbRect.Left, barRect.Bottom - rightInsetPx - barPx, Math.Max(barPx, thumbRect.Width), barPx));
          }
        }
      }
      finally
      {
        graphics.Restore(state);
      }
    }

    private void DrawOverlayScrollBarCorner(Graphics graphics, TableContentV4Palette palette)
    {
      // The corner line is needed only when both bars are permanently shown, because only then do
      // the bar bounds stop short of each other and leave a corner square.
      if (!OverlayScrollBarsAlwaysVisible || !HasVerticalScrollBar || !HasHorizontalScrollBar)
      {
        return;
      }

      // One pixel left of the vertical bar column, running down the height of the horizontal bar.
      int x = ClientWidth - ScrollBarPixels - 1;
      using Pen gridPen = new Pen(palette.Grid);
      graphics.DrawLine(gridPen, x, ClientHeight - ScrollBarPixels, x, ClientHeight - 1);
    }

    private void FillArrow(Graphics graphics, Brush brush, Rectangle button, ArrowDirection direction, float thumbCenter)
    {
      // Buttons collapse to empty bounds when their bar is empty, and then nothing is drawn.
      if (button.Width <= 0 || button.Height <= 0)
      {
        return;
      }

      SnapArrow(thumbCenter, out int lengthPx, out int depthPx, out int insetPx, out float centerPx);
      float halfBase = lengthPx / 2f;
      PointF apex;
      PointF firstBase;
      PointF secondBase;
      // Each direction is the Up triangle rotated by a quarter or half turn, including the order
      // of its base points, so every arrow has the same winding.
      switch (direction)
      {
        case ArrowDirection.Up:
          apex = new PointF(centerPx, button.Top + insetPx);
          firstBase = new PointF(centerPx - halfBase, button.Top + insetPx + depthPx);
          secondBase = new PointF(centerPx + halfBase, button.Top + insetPx + depthPx);
          break;
        case ArrowDirection.Down:
          apex = new PointF(centerPx, button.Bottom - insetPx);
          firstBase = new PointF(centerPx + halfBase, button.Bottom - insetPx - depthPx);
          secondBase = new PointF(centerPx - halfBase, button.Bottom - insetPx - depthPx);
          break;
        case ArrowDirection.Left:
          apex = new PointF(button.Left + insetPx, centerPx);
          firstBase = new PointF(button.Left + insetPx + depthPx, centerPx + halfBase);
          secondBase = new PointF(button.Left + insetPx + depthPx, centerPx - halfBase);
          break;
        default:
          apex = new PointF(button.Right - insetPx, centerPx);
          firstBase = new PointF(button.Right - insetPx - depthPx, centerPx - halfBase);
          secondBase = new PointF(button.Right - insetPx - depthPx, centerPx + halfBase);
          break;
      }

      using GraphicsPath arrow = CreateRoundedTriangle(apex, firstBase, secondBase, (float)(Dpi / 96.0));
      graphics.FillPath(brush, arrow);
    }

    /// <summary>
    /// Derives DPI-scaled arrow sizes: inset 5, depth 6 and length 8 DIP, with depth at least 2 and
    /// length at least 3 pixels. The centre is rounded to the nearest half pixel, and the length is
    /// nudged by one toward its unrounded target when needed so that centre minus half the length
    /// falls on a whole pixel.
    /// </summary>
    private void SnapArrow(float thumbCenter, out int length, out int depth, out int inset, out float center)
    {
      double scale = Dpi / 96.0;
      inset = (int)Math.Round(5.0 * scale, MidpointRounding.AwayFromZero);
      depth = Math.Max(2, (int)Math.Round(6.0 * scale, MidpointRounding.AwayFromZero));
      double targetLength = 8.0 * scale;
      length = Math.Max(3, (int)Math.Round(targetLength, MidpointRounding.AwayFromZero));
      int twiceCenter = (int)Math.Round(thumbCenter * 2.0, MidpointRounding.AwayFromZero);
      // At 96 DPI length is 8; a centre of 100.5 gives twiceCenter 201, 201 minus 8 is odd, so
      // length becomes 9 and the base runs from 96 to 105. A centre of 100 keeps length 8 and the
      // base runs from 96 to 104.
      if (((twiceCenter - length) & 1) != 0)
      {
        length += targetLength >= length ? 1 : -1;
      }

      center = twiceCenter / 2f;
    }

    /// <summary>
    /// Each corner is replaced by a cubic Bezier that starts radius pixels back along one edge and
    /// ends radius pixels along the other, with both control points on the vertex. The path joins
    /// consecutive curves with straight segments along the edges.
    /// </summary>
    private static GraphicsPath CreateRoundedTriangle(PointF a, PointF b, PointF c, float radius)
    {
      PointF[] vertices = { a, b, c };
      GraphicsPath result = new GraphicsPath();
      for (int index = 0; index < 3; index++)
      {
        PointF vertex = vertices[index];
        PointF previous = vertices[(index + 2) % 3];
        PointF next = vertices[(index + 1) % 3];
        PointF start = Toward(vertex, previous, radius);
        PointF end = Toward(vertex, next, radius);
        result.AddBezier(start, vertex, vertex, end);
      }

      result.CloseFigure();
      return result;
    }

    private static PointF Toward(PointF from, PointF to, float distance)
    {
      float dx = to.X - from.X;
      float dy = to.Y - from.Y;
      float length = (float)Math.Sqrt(dx * dx + dy * dy);
      if (length <= 0f)
      {
        return from;
      }

      // The cut is limited to half the edge length so the curves from two neighbouring corners
      // cannot overlap on a short edge.
      float t = Math.Min(0.5f, distance / length);
      return new PointF(from.X + dx * t, from.Y + dy * t);
    }

    private static void FillRoundedRectangle(Graphics graphics, Brush brush, RectangleF bounds)
    {
      // Using the shorter side as the arc diameter gives a pill shape with fully round ends; at
      // one pixel or less there is nothing to round, so a plain rectangle is filled.
      float diameter = Math.Min(bounds.Width, bounds.Height);
      if (diameter <= 1f)
      {
        graphics.FillRectangle(brush, bounds);
        return;
      }

      using GraphicsPath path = new GraphicsPath();
      path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
      path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
      path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
      path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
      path.CloseFigure();
      graphics.FillPath(brush, path);
    }

    /// <summary>
    /// Integer overload with the same shape rules as the RectangleF version, used for whole-pixel
    /// track rectangles.
    /// </summary>
    private static void FillRoundedRectangle(Graphics graphics, Brush brush, Rectangle bounds)
    {
      int diameter = Math.Min(bounds.Width, bounds.Height);
      if (diameter <= 1)
      {
        graphics.FillRectangle(brush, bounds);
        return;
      }

      using GraphicsPath path = new GraphicsPath();
      path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
      path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
      path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
      path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
      path.CloseFigure();
      graphics.FillPath(brush, path);
    }

    /// <summary>
    /// Hit-tests the pointer against the bars; a bar counts only when it is forced visible, being
    /// dragged, or still visible above 5% opacity.
    /// </summary>
    private void UpdateOverlayPointer(int x, int y)
    {
      bool dragging = Drag != DragMode.None;
      bool forcedVisible = OverlayScrollBarsAlwaysVisible;
      bool vertical = HasVerticalScrollBar && (forcedVisible || dragging || OverlayVerticalOpacity > 0.05) && VerticalScrollBounds.Contains(x, y);
      bool horizontal = HasHorizontalScrollBar && (forcedVisible || dragging || OverlayHorizontalOpacity > 0.05) && HorizontalScrollBounds.Contains(x, y);
      bool over = vertical || horizontal;
      // With the hover state unchanged, hovering still re-reveals the bars so that moving over a
      // bar keeps restarting the idle countdown.
      if (over == OverlayPointerOverBar)
      {
        if (over)
        {
          RevealOverlayScrollBars(vertical, horizontal);
        }

        return;
      }

      OverlayPointerOverBar = over;
      // A drag keeps the bar expanded even after the pointer leaves it;
      // SettleOverlayScrollBarsAfterDrag collapses it afterwards.
      OverlayExpansionTarget = over || dragging ? 1.0 : 0.0;
      StartOverlayAnimation();
      if (over)
      {
        RevealOverlayScrollBars(vertical, horizontal);
      }
      else
      {
        // Leaving the bars does not hide them at once; it only begins the idle countdown that
        // leads to fading out.
        RestartOverlayIdle();
      }
    }

    private void SettleOverlayScrollBarsAfterDrag()
    {
      // When a drag ends the bar stays wide only if the pointer is still over it.
      OverlayExpansionTarget = OverlayPointerOverBar ? 1.0 : 0.0;
      StartOverlayAnimation();
      RestartOverlayIdle();
    }

    /// <summary>
    /// A mode switch jumps straight to the end state with no animation: both bars fully shown or
    /// fully hidden, and expanded only if the pointer is already over a bar.
    /// </summary>
    private void OnScrollBarModeChanged(object sender, EventArgs e)
    {
      OverlayIdleTimer.Stop();
      StopOverlayAnimation();
      OverlayVerticalOpacity = OverlayVerticalOpacityTarget = OverlayScrollBarsAlwaysVisible ? 1.0 : 0.0;
      // Both bars share the vertical value, so they leave this method in the same state.
      OverlayHorizontalOpacity = OverlayHorizontalOpacityTarget = OverlayVerticalOpacity;
      OverlayExpansion = OverlayExpansionTarget = OverlayPointerOverBar ? 1.0 : 0.0;
      RefreshPresentation();
    }

    private void RevealOverlayScrollBars(bool vertical, bool horizontal)
    {
      // Only the bar under the pointer has its target raised; the other keeps whatever target it
      // already had.
      if (vertical)
      {
        OverlayVerticalOpacityTarget = 1.0;
      }

      if (horizontal)
      {
        OverlayHorizontalOpacityTarget = 1.0;
      }

      RestartOverlayIdle();
      StartOverlayAnimation();
    }

    private void RestartOverlayIdle()
    {
      // Permanently shown bars never fade, so no countdown is needed. Otherwise the timer is
      // stopped and started again so an earlier countdown does not carry on.
      if (OverlayScrollBarsAlwaysVisible)
      {
        return;
      }

      OverlayIdleTimer.Stop();
      OverlayIdleTimer.Start();
    }

    private void HideOverlayScrollBarsWhenIdle(object sender, EventArgs e)
    {
      // Returns without stopping the timer while a bar is hovered, dragged or auto-repeating, so a
      // later tick tries again.
      if (OverlayPointerOverBar || Drag != DragMode.None || ActiveScrollBarRepeatAction != ScrollBarRepeatAction.None)
      {
        return;
      }

      OverlayIdleTimer.Stop();
      OverlayVerticalOpacityTarget = 0.0;
      OverlayHorizontalOpacityTarget = 0.0;
      StartOverlayAnimation();
    }

    private void StartOverlayAnimation()
    {
      // In always-visible mode any fade-out target set elsewhere is overridden here before
      // animating.
      if (OverlayScrollBarsAlwaysVisible)
      {
        OverlayVerticalOpacityTarget = 1.0;
        OverlayHorizontalOpacityTarget = 1.0;
      }

      // When the system turns off client-area animation, values jump to their targets and a single
      // repaint is requested.
      if (!SystemParameters.ClientAreaAnimation)
      {
        OverlayVerticalOpacity = OverlayVerticalOpacityTarget;
        OverlayHorizontalOpacity = OverlayHorizontalOpacityTarget;
        OverlayExpansion = OverlayExpansionTarget;
        InvalidateGrid();
        return;
      }

      // The flag keeps the Rendering handler from being attached twice; the timestamp is reset so
      // the first frame measures time from this point and not from an earlier run.
      if (!OverlayAnimating)
      {
        OverlayAnimating = true;
        OverlayAnimationTimestamp = Stopwatch.GetTimestamp();
        System.Windows.Media.CompositionTarget.Rendering += AdvanceOverlayScrollBars;
      }
    }

    private void StopOverlayAnimation()
    {
      // Guarded by the same flag so every detach matches exactly one attach.
      if (OverlayAnimating)
      {
        OverlayAnimating = false;
        System.Windows.Media.CompositionTarget.Rendering -= AdvanceOverlayScrollBars;
      }
    }

    private void AdvanceOverlayScrollBars(object sender, EventArgs e)
    {
      long now = Stopwatch.GetTimestamp();
      // Elapsed time between render frames, converted from Stopwatch ticks to milliseconds.
      double elapsedMs = (now - OverlayAnimationTimestamp) * 1000.0 / Stopwatch.Frequency;
      OverlayAnimationTimestamp = now;
      // Expansion uses the expand duration when growing and the collapse duration when shrinking.
      TimeSpan expansionDuration = OverlayExpansionTarget > OverlayExpansion ? OverlayExpandDuration : OverlayCollapseDuration;
      OverlayVerticalOpacity = StepOverlayOpacity(OverlayVerticalOpacity, OverlayVerticalOpacityTarget, elapsedMs);
      OverlayHorizontalOpacity = StepOverlayOpacity(OverlayHorizontalOpacity, OverlayHorizontalOpacityTarget, elapsedMs);
      // Steps are a fraction of the full 0..1 range; with a 150 ms duration and a 16 ms frame, a
      // value moves by about 0.107 per frame.
      OverlayExpansion = StepToward(OverlayExpansion, OverlayExpansionTarget, elapsedMs / expansionDuration.TotalMilliseconds);
      // Exact equality is reliable here because StepToward clamps each value to exactly its target
      // on the final step.
      if (OverlayVerticalOpacity == OverlayVerticalOpacityTarget && OverlayHorizontalOpacity == OverlayHorizontalOpacityTarget && OverlayExpansion == OverlayExpansionTarget)
      {
        StopOverlayAnimation();
      }

      InvalidateGrid();
    }

    private static double StepOverlayOpacity(double current, double target, double elapsedMs)
    {
      // Fading in and fading out have their own durations, chosen by which way the value is
      // moving.
      TimeSpan duration = target > current ? OverlayFadeInDuration : OverlayFadeOutDuration;
      return StepToward(current, target, elapsedMs / duration.TotalMilliseconds);
    }

    private static double StepToward(double current, double target, double step)
    {
      // Clamps at the target so the value never overshoots, in either direction.
      return current < target ? Math.Min(target, current + step) : Math.Max(target, current - step);
    }
    private Rectangle CornerBounds => new Rectangle(0, 0, Math.Max(0, RowHeaderWidthPixels), Math.Max(0, HeaderHeightPixels));
    /// <summary>
    /// The vertical bar runs from below the header to the bottom of the client area; in
    /// always-visible mode it stops a bar's width short when a horizontal bar exists, otherwise the
    /// overlay bars overlap in the corner.
    /// </summary>
    private Rectangle VerticalScrollBounds => HasVerticalScrollBar ? new Rectangle(ClientWidth - ScrollBarPixels, HeaderHeightPixels, ScrollBarPixels, Math.Max(0, ClientHeight - HeaderHeightPixels - (HasHorizontalScrollBar && OverlayScrollBarsAlwaysVisible ? ScrollBarPixels : 0))) : Rectangle.Empty;
    /// <summary>
    /// The horizontal bar starts after the row header and spans the body width, shortened the same
    /// way in always-visible mode.
    /// </summary>
    private Rectangle HorizontalScrollBounds => HasHorizontalScrollBar ? new Rectangle(RowHeaderWidthPixels, ClientHeight - ScrollBarPixels, Math.Max(0, BodyWidth - (HasVerticalScrollBar && OverlayScrollBarsAlwaysVisible ? ScrollBarPixels : 0)), ScrollBarPixels) : Rectangle.Empty;
    private Rectangle VerticalDecrementButtonBounds => StartButton(VerticalScrollBounds, true);
    private Rectangle VerticalIncrementButtonBounds => EndButton(VerticalScrollBounds, true);
    private Rectangle HorizontalDecrementButtonBounds => StartButton(HorizontalScrollBounds, false);
    private Rectangle HorizontalIncrementButtonBounds => EndButton(HorizontalScrollBounds, false);
    private Rectangle VerticalScrollTrackBounds => TrackBetweenButtons(VerticalScrollBounds, true);
    private Rectangle HorizontalScrollTrackBounds => TrackBetweenButtons(HorizontalScrollBounds, false);
    private Rectangle VerticalThumbBounds => CalculateThumb(VerticalScrollTrackBounds, VerticalOffset, MaxVerticalOffset, true);
    private Rectangle HorizontalThumbBounds => CalculateThumb(HorizontalScrollTrackBounds, HorizontalOffset, MaxHorizontalOffset, false);

    /// <summary>
    /// A button is one bar thickness long but never more than half the bar, so on a short bar the
    /// two buttons meet.
    /// </summary>
    private Rectangle StartButton(Rectangle bar, bool vertical)
    {
      if (bar.IsEmpty)
      {
        return bar;
      }

      return vertical
        ? new Rectangle(bar.Left, bar.Top, bar.Width, Math.Min(ScrollBarPixels, bar.Height / 2))
        : new Rectangle(bar.Left, bar.Top, Math.Min(ScrollBarPixels, bar.Width / 2), bar.Height);
    }

    private Rectangle EndButton(Rectangle bar, bool vertical)
    {
      if (bar.IsEmpty)
      {
        return bar;
      }

      // Uses the same size rule as StartButton, so the buttons stay symmetric; e.g. a 20-pixel bar
      // with 16-pixel bars gets two 10-pixel buttons.
      int size = vertical ? Math.Min(ScrollBarPixels, bar.Height / 2) : Math.Min(ScrollBarPixels, bar.Width / 2);
      return vertical
        ? new Rectangle(bar.Left, bar.Bottom - size, bar.Width, size)
        : new Rectangle(bar.Right - size, bar.Top, size, bar.Height);
    }

    private Rectangle TrackBetweenButtons(Rectangle bar, bool vertical)
    {
      Rectangle first = StartButton(bar, vertical);
      Rectangle second = EndButton(bar, vertical);
      // When the buttons meet, the track between them has zero length and CalculateThumb returns
      // an empty thumb.
      return vertical
        ? Rectangle.FromLTRB(bar.Left, first.Bottom, bar.Right, second.Top)
        : Rectangle.FromLTRB(first.Right, bar.Top, second.Left, bar.Bottom);
    }

    private Rectangle CalculateThumb(Rectangle track, long offset, long maximum, bool vertical)
    {
      if (track.Width <= 0 || track.Height <= 0)
      {
        return Rectangle.Empty;
      }

      int trackLength = vertical ? track.Height : track.Width;
      int viewportLength = vertical ? BodyHeight : BodyWidth;
      long contentLength = maximum + viewportLength;
      int minimum = Math.Min(trackLength, ScaleDip(ScrollBarMinimumThumbDip));
      // Thumb length is proportional to the visible share of the content, capped at the track and
      // raised to a minimum that itself never exceeds the track; 64-bit math avoids overflow on
      // large content. Track 200, viewport 400 and maximum 1200 give content 1600 and a 50-pixel
      // thumb if the minimum is below 50.
      int thumbLength = contentLength <= 0 ? trackLength : (int)Math.Max(minimum, Math.Min(trackLength, (long)trackLength * viewportLength / contentLength));
      int travel = Math.Max(0, trackLength - thumbLength);
      // Continuing the example, travel is 150 and an offset of 600 places the thumb at 600 × 150 /
      // 1200 = 75; with nothing to scroll the thumb stays at the start.
      int position = maximum <= 0 ? 0 : (int)Math.Min(travel, offset * travel / maximum);
      return vertical
        ? new Rectangle(track.Left, track.Top + position, track.Width, thumbLength)
        : new Rectangle(track.Left + position, track.Top, thumbLength, track.Height);
    }

    private void DrawResetColumnWidthsIcon(Graphics graphics, Rectangle bounds, Color color, bool hovered)
    {
      // Icon size is the larger of 12 DIP and the font size, limited by the available bounds;
      // below 8 DIP the icon is not drawn.
      int icon = Math.Min(Math.Min(bounds.Width, bounds.Height), Math.Max(ScaleDip(12.0), ScaleDip(Math.Ceiling(Owner.FontSizeDip))));
      if (icon < ScaleDip(8.0))
      {
        return;
      }

      float left = bounds.Left + (bounds.Width - icon) / 2f;
      float top = bounds.Top + (bounds.Height - icon) / 2f;
      float right = left + icon;
      float bottom = top + icon;
      float centerX = left + icon / 2f;
      float centerY = top + icon / 2f;
      float edge = Math.Max(1f, icon / 24f);
      float arrow = Math.Max(2f, icon * 0.16f);
      float bracket = icon * 0.22f;
      float vertical = icon * 0.22f;
      // Hovered icons are drawn stronger; with a fully opaque colour the alpha is 230 when hovered
      // and 166 otherwise, scaled down by the colour's own alpha.
      byte alpha = (byte)((hovered ? 230 : 166) * color.A / 255);
      System.Drawing.Drawing2D.SmoothingMode previous = graphics.SmoothingMode;
      graphics.SmoothingMode = SmoothingMode.AntiAlias;
      using Pen pen = new Pen(Color.FromArgb(alpha, color.R, color.G, color.B), Math.Max(1f, icon / 16f))
      {
        StartCap = LineCap.Round,
        EndCap = LineCap.Round
      };
      // Two horizontal arrows point outward from a gap at the centre, with bracket shapes above
      // and below.
      graphics.DrawLine(pen, left + edge, centerY, centerX - arrow, centerY);
      graphics.DrawLine(pen, left + edge, centerY, left + arrow, centerY - arrow);
      graphics.DrawLine(pen, left + edge, centerY, left + arrow, centerY + arrow);
      graphics.DrawLine(pen, centerX + arrow, centerY, right - edge, centerY);
      graphics.DrawLine(pen, right - edge, centerY, right - arrow, centerY - arrow);
      graphics.DrawLine(pen, right - edge, centerY, right - arrow, centerY + arrow);
      graphics.DrawLine(pen, left + bracket, top + vertical, left + bracket, top + edge);
      graphics.DrawLine(pen, left + bracket, top + edge, right - bracket, top + edge);
      graphics.DrawLine(pen, right - bracket, top + edge, right - bracket, top + vertical);
      graphics.DrawLine(pen, left + bracket, bottom - vertical, left + bracket, bottom - edge);
      graphics.DrawLine(pen, left + bracket, bottom - edge, right - bracket, bottom - edge);
      graphics.DrawLine(pen, right - bracket, bottom - edge, right - bracket, bottom - vertical);
      // Smoothing is restored by hand because the pen drawing above does not go through a saved
      // graphics state.
      graphics.SmoothingMode = previous;
    }

    /// <summary>
    /// Requests mouse-leave notification for the native window; the flag stores whether the request
    /// succeeded, so a failed request is retried on the next call.
    /// </summary>
    private void EnsureMouseLeaveTracking()
    {
      if (TrackingMouseLeave || Handle == IntPtr.Zero)
      {
        return;
      }

      NativeMethods.TrackMouseEventData trackMouse = new NativeMethods.TrackMouseEventData
      {
        Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.TrackMouseEventData>(),
        Flags = 2,
        Target = Handle,
        HoverTime = 0
      };
      TrackingMouseLeave = NativeMethods.TrackMouseEvent(ref trackMouse);
    }

    private void ScheduleHeaderToolTip(int column)
    {
      // Any open or pending tooltip is closed first, so a single column tooltip is pending or
      // shown at a time.
      CloseHeaderToolTip();
      if (column < 0 || column >= Owner.Columns.Count)
      {
        return;
      }

      HeaderToolTipColumn = column;
      HeaderToolTipTimer.Start();
    }

    private void OpenHeaderToolTip(object sender, EventArgs e)
    {
      // Conditions are checked again when the timer fires: the same column must still be hovered,
      // no drag, resize or pending header action may be active, and the live cursor position must
      // still hit that column's header.
      HeaderToolTipTimer.Stop();
      int column = HeaderToolTipColumn;
      if (column < 0 || column != HoveredHeaderColumn || column >= Owner.Columns.Count || Drag != DragMode.None || ResizingColumn >= 0 || PendingHeaderColumn >= 0 || Handle == IntPtr.Zero || !NativeMethods.GetCursorPos(out NativeMethods.Point point) || !NativeMethods.ScreenToClient(Handle, ref point) || !TryHitHeader(point.X, point.Y, out int hovered) || hovered != column)
      {
        return;
      }

      // The tooltip shows the column's data type name and is skipped when that name is blank.
      string dataType = MelsaVel.Source.Drivers.SQL.Base.DataTypeHelper.GetName(Owner.Columns[column]);
      if (string.IsNullOrWhiteSpace(dataType))
      {
        return;
      }

      // The tooltip follows the mouse point with a small offset, ignores hit testing so it cannot
      // take pointer input itself, and stays open until CloseHeaderToolTip closes it.
      HeaderToolTip = new ToolTip
      {
        Content = dataType,
        PlacementTarget = Owner,
        Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
        HorizontalOffset = 12,
        VerticalOffset = 16,
        IsHitTestVisible = false,
        StaysOpen = true
      };
      HeaderToolTip.IsOpen = true;
    }

    private void CloseHeaderToolTip()
    {
      CloseBinaryPreview();
      HeaderToolTipTimer.Stop();
      // Resetting the column to -1 makes any timer tick already in flight fail the column check in
      // OpenHeaderToolTip.
      HeaderToolTipColumn = -1;
      if (HeaderToolTip == null)
      {
        return;
      }

      HeaderToolTip.IsOpen = false;
      HeaderToolTip = null;
    }

    private void QueueBodyText(string value, Rectangle bounds, Color color, bool center, bool right)
    {
      // Cells three scaled pixels wide or less, empty values and a missing font produce no
      // command.
      if (string.IsNullOrEmpty(value) || bounds.Width <= Scale(3) || bounds.Height <= 0 || Font == null)
      {
        return;
      }

      // Text gets 5 DIP of horizontal padding on each side.
      Rectangle textBounds = Rectangle.Inflate(bounds, -ScaleDip(5.0), 0);
      if (textBounds.Width <= 0)
      {
        return;
      }

      // The command buffer grows by doubling from 256 entries and is reused between paints instead
      // of being reallocated.
      if (BodyTextCommandCount >= BodyTextCommands.Length)
      {
        Array.Resize(ref BodyTextCommands, Math.Max(256, BodyTextCommands.Length == 0 ? 256 : BodyTextCommands.Length * 2));
      }

      BodyTextCommands[BodyTextCommandCount++] = new BodyTextCommand
      {
        Value = value,
        Bounds = textBounds,
        Color = ColorRef(color),
        Alignment = right ? TextAlignment.Right : center ? TextAlignment.Center : TextAlignment.Left
      };
    }

    /// <summary>
    /// Draws all queued body text in one batch, using native GDI text when a native font is
    /// available and managed drawing otherwise.
    /// </summary>
    private void DrawBodyTextCommands(Graphics graphics)
    {
      if (BodyTextCommandCount == 0)
      {
        return;
      }

      if (NativeFont == IntPtr.Zero || Font == null)
      {
        for (int index = 0; index < BodyTextCommandCount; index++)
        {
          BodyTextCommand command = BodyTextCommands[index];
          // The fallback widens the bounds back by the padding QueueBodyText removed and unpacks
          // the stored colour, whose low byte is red, then green, then blue.
          DrawText(graphics, command.Value, Rectangle.Inflate(command.Bounds, ScaleDip(5.0), 0), Color.FromArgb(command.Color & 0xff, command.Color >> 8 & 0xff, command.Color >> 16 & 0xff), command.Alignment == TextAlignment.Center, command.Alignment == TextAlignment.Right);
        }

        return;
      }

      // Pending GDI+ drawing is flushed so it lands before native GDI draws on the same device
      // context.
      graphics.Flush();
      IntPtr hdc = graphics.GetHdc();
      int saved = 0;
      try
      {
        // Saving the DC lets the clip, selected font and background mode below be undone in one
        // RestoreDC call.
        saved = NativeMethods.SaveDC(hdc);
        // Text is clipped to the body area so it cannot spill into the headers.
        NativeMethods.IntersectClipRect(hdc, RowHeaderWidthPixels, HeaderHeightPixels, RowHeaderWidthPixels + BodyWidth, HeaderHeightPixels + BodyHeight);
        NativeMethods.SelectObject(hdc, NativeFont);
        NativeMethods.SetBkMode(hdc, 1);
        // Tracks the colour last set so SetTextColor runs only when consecutive commands differ.
        int currentColor = int.MinValue;
        for (int index = 0; index < BodyTextCommandCount; index++)
        {
          BodyTextCommand command = BodyTextCommands[index];
          // Text is shortened beforehand to fit the padded width.
          string text = TextForAvailableWidth(command.Value, command.Bounds.Width);
          if (command.Color != currentColor)
          {
            NativeMethods.SetTextColor(hdc, command.Color);
            currentColor = command.Color;
          }

          NativeMethods.Rect rect = new NativeMethods.Rect
          {
            Left = command.Bounds.Left,
            Top = command.Bounds.Top,
            Right = command.Bounds.Right,
            Bottom = command.Bounds.Bottom
          };
          NativeMethods.DrawText(hdc, text, text.Length, ref rect, 2084 | (command.Alignment == TextAlignment.Right ? 2 : command.Alignment == TextAlignment.Center ? 1 : 0));
        }
      }
      finally
      {
        if (saved != 0)
        {
          NativeMethods.RestoreDC(hdc, saved);
        }

        // Releasing the HDC in finally is required, because the Graphics object cannot be used
        // again until it is released.
        graphics.ReleaseHdc(hdc);
      }
    }

    private void DrawBodyGridOverlay(Graphics graphics, Pen gridPen, Pen rectangularSelectionPen, int firstColumn, int lastColumn, int bodyWidth, int bodyHeight, TableContentV4Cell currentCellOverlay)
    {
      // The lines end at whichever comes first, the body bottom or the last row's bottom, but
      // never above the header; e.g. a 30-pixel header, 3 rows of 20 and no offset give bottom 90.
      int bottom = (int)Math.Max(HeaderHeightPixels, Math.Min((long)HeaderHeightPixels + bodyHeight, (long)HeaderHeightPixels + (long)Owner.Rows.Count * RowHeightPixels - VerticalOffset));
      if (bottom <= HeaderHeightPixels)
      {
        return;
      }

      GraphicsState state = graphics.Save();
      try
      {
        // Grid lines and selection overlays are clipped to the body rectangle.
        graphics.SetClip(Rectangle.FromLTRB(RowHeaderWidthPixels, HeaderHeightPixels, RowHeaderWidthPixels + bodyWidth, HeaderHeightPixels + bodyHeight));
        for (int column = firstColumn; column <= lastColumn; column++)
        {
          long left = RowHeaderWidthPixels + LayoutOffsetPixels(column) - HorizontalOffset;
          // Columns are in layout order, so once one starts past the body's right edge no later
          // column can be visible.
          if (left >= RowHeaderWidthPixels + bodyWidth)
          {
            break;
          }

          long right = RowHeaderWidthPixels + LayoutOffsetPixels(column + 1) - HorizontalOffset;
          // Each column's separator is drawn on its last pixel, and only when that lies to the
          // right of the row header.
          if (right > RowHeaderWidthPixels)
          {
            graphics.DrawLine(gridPen, (int)right - 1, HeaderHeightPixels, (int)right - 1, bottom - 1);
          }
        }

        // Selection outlines are drawn after the grid lines so they appear on top, inside the same
        // clip.
        DrawCurrentCellSelectionOverlay(graphics, rectangularSelectionPen, currentCellOverlay);
        DrawRectangularSelectionOverlay(graphics, rectangularSelectionPen);
      }
      finally
      {
        graphics.Restore(state);
      }
    }
  }
}
