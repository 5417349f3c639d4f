/*
 * Immutable text, brush, width limit and tooltip factory used to draw a fold placeholder.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Folding
{
	/// <summary>
	/// Presentation data for a fold placeholder.
	/// </summary>
	public sealed class FoldingPlaceholderPresentation
	{
		public FoldingPlaceholderPresentation(
			string previewText,
			string suffixText,
			Brush brush,
			double maximumWidth = double.PositiveInfinity,
			string truncationText = "…",
			Func<FrameworkElement> toolTipFactory = null)
		{
			// Null preview, suffix and truncation strings become empty strings, so readers need no
			// null checks, though the brush and tooltip factory may still be null.
			PreviewText = previewText ?? string.Empty;
			SuffixText = suffixText ?? string.Empty;
			Brush = brush;
			// The default, positive infinity, sets no limit on width.
			MaximumWidth = maximumWidth;
			TruncationText = truncationText ?? string.Empty;
			ToolTipFactory = toolTipFactory;
		}
		
		public string PreviewText { get; private set; }
		public string SuffixText { get; private set; }
		public Brush Brush { get; private set; }
		public double MaximumWidth { get; private set; }
		public string TruncationText { get; private set; }
		public Func<FrameworkElement> ToolTipFactory { get; private set; }
	}
}
