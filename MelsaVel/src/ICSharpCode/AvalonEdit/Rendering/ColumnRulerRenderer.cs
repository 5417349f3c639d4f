namespace ICSharpCode.AvalonEdit.Rendering
{
	using System;
	using System.Windows;
	using System.Windows.Media;
	using ICSharpCode.AvalonEdit.Utils;

	/// <summary>
	/// Represents column ruler renderer to use with <see cref="TextView">TextView</see>
	/// </summary>
	internal sealed class ColumnRulerRenderer : IBackgroundRenderer
	{
		private Pen pen;
		private int column;
		private TextView textView;

		public static readonly Color DefaultForeground = Colors.LightGray;

		/// <summary>
		/// Creates new ColumnRulerRenderer
		/// </summary>
		public ColumnRulerRenderer(TextView textView)
		{
			if (textView == null)
				throw new ArgumentNullException("textView");

			this.pen = new Pen(new SolidColorBrush(DefaultForeground), 1);

			this.pen.Freeze();

			this.textView = textView;
			// Registering here means constructing the renderer is enough to show the ruler.
			this.textView.BackgroundRenderers.Add(this);
		}

		public KnownLayer Layer
		{
			get { return KnownLayer.Background; }
		}

		/// <summary>
		/// Update rendering settings of ruler
		/// </summary>
		/// <param name="column">
		/// Column where the ruler is drawn, setting this value to zero (or less)
		/// disables the ruler.
		/// </param>
		/// <param name="pen">
		/// Color of the ruler line
		/// </param>
		public void SetRuler(int column, Pen pen)
		{
			// Redraws only on change. The pen is compared by reference, so an equal new pen still
			// redraws.
			if (this.column != column)
			{
				this.column = column;
				this.textView.InvalidateLayer(this.Layer);
			}
			if (this.pen != pen)
			{
				this.pen = pen;
				this.textView.InvalidateLayer(this.Layer);
			}
		}
		public void Draw(TextView textView, DrawingContext drawingContext)
		{
			if (this.column < 1)
				return;

			// An inset of 2, space width of 7 and column 80 give x = 562 before scrolling.
			var offsetX = textView.TextHorizontalInset + textView.WideSpaceWidth * column;

			var pixelSize = PixelSnapHelpers.GetPixelSize(textView);
			var markerXPos = PixelSnapHelpers.PixelAlign(offsetX, pixelSize.Width);
			markerXPos -= textView.ScrollOffset.X;

			var start = new Point(markerXPos, 0);
			// Uses the taller of document and view, so short documents still get a full-height
			// line.
			var end = new Point(markerXPos, Math.Max(textView.DocumentHeight, textView.ActualHeight));

			drawingContext.DrawLine(pen, start, end);
		}
	}
}
