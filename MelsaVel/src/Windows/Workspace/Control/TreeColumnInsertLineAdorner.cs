/*
 * Draws a 2-unit-thick horizontal bar over the adorned element. Callers place it with SetLine or
 * SetLineY and hide it with Clear. Each of these calls invalidates the visual, so OnRender redraws
 * from the stored fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace.Control
{
  internal sealed class TreeColumnInsertLineAdorner : Adorner
  {
    private double _lineX;
    private const double Thickness = 2.0;
    /// <summary>
    /// A negative Y is the hidden state, and OnRender draws nothing.
    /// </summary>
    private double _lineY = -1;
    /// <summary>
    /// A negative width means the bar stretches from X to the element's right edge.
    /// </summary>
    private double _lineWidth = -1;

    public TreeColumnInsertLineAdorner(UIElement adornedElement) : base(adornedElement)
    {
      // Keeps the overlay from catching mouse input meant for the element below.
      IsHitTestVisible = false;
    }

    public void SetLineY(double yInAdornedCoords) => SetLine(0, yInAdornedCoords, -1);

    public void SetLine(double xInAdornedCoords, double yInAdornedCoords, double width)
    {
      _lineX = xInAdornedCoords;
      _lineY = yInAdornedCoords;
      _lineWidth = width;
      InvalidateVisual();
    }

    public void Clear()
    {
      _lineY = -1;
      _lineWidth = -1;
      InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      if (_lineY < 0)
        return;

      double w = AdornedElement.RenderSize.Width;
      if (w <= 0 || double.IsNaN(w))
        return;

      Brush brush = Brushes.DodgerBlue;
      if (AdornedElement is FrameworkElement fe &&
          fe.TryFindResource("TreeColumnInsertLineBrush") is Brush br)
      {
        brush = br;
      }

      double rectX = System.Math.Max(0, _lineX);
      double rectW = _lineWidth >= 0 ? _lineWidth : w - rectX;
      if (rectW <= 0 || double.IsNaN(rectW))
        return;

      // Clips the bar to the element: X 50 and width 300 on a 200-wide element give width 150.
      rectW = System.Math.Min(rectW, w - rectX);
      if (rectW <= 0)
        return;
      double half = Thickness / 2;
      drawingContext.DrawRectangle(brush, null, new Rect(rectX, _lineY - half, rectW, Thickness));
    }
  }
}
