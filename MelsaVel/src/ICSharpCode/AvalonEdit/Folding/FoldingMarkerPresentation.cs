/*
 * Immutable values describing how one folding marker is drawn: its visibility, its direction and
 * its brush.
 */
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Folding
{
	/// <summary>
	/// Presentation data for a folding marker.
	/// </summary>
	public sealed class FoldingMarkerPresentation
	{
		/// <summary>
		/// All three values are stored as given, so a null brush stays null.
		/// </summary>
		public FoldingMarkerPresentation(bool isVisible, FoldingMarkerDirection direction, Brush brush)
		{
			IsVisible = isVisible;
			Direction = direction;
			Brush = brush;
		}
		
		public bool IsVisible { get; private set; }
		public FoldingMarkerDirection Direction { get; private set; }
		public Brush Brush { get; private set; }
	}
}
