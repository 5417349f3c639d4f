/*
 * Supplies text formatting properties from internal fields that other code in the assembly assigns
 * directly, so the object carries no link to a visual line or view. Each getter returns its field
 * unchanged, and TextDecorations and TextEffects always return null. No field is checked or
 * defaulted here, so unset fields come back as null or zero.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace ICSharpCode.AvalonEdit.Rendering
{
	/// <summary>
	/// TextRunProperties independent of VisualLine and TextView.
	/// </summary>
	internal sealed class GlobalTextRunProperties : TextRunProperties
	{
		internal Typeface typeface;
		internal double fontRenderingEmSize;
		internal Brush foregroundBrush, backgroundBrush;
		internal System.Globalization.CultureInfo cultureInfo;

		public override Typeface Typeface {
			get {
				return typeface;
			}
		}

		public override double FontRenderingEmSize {
			get {
				return fontRenderingEmSize;
			}
		}

		/// <summary>
		/// Hinting reuses the rendering em size, so a single field sets both sizes.
		/// </summary>
		public override double FontHintingEmSize {
			get {
				return fontRenderingEmSize;
			}
		}

		public override TextDecorationCollection TextDecorations {
			get {
				return null;
			}
		}

		public override Brush ForegroundBrush {
			get {
				return foregroundBrush;
			}
		}

		public override Brush BackgroundBrush {
			get {
				return backgroundBrush;
			}
		}

		public override System.Globalization.CultureInfo CultureInfo {
			get {
				return cultureInfo;
			}
		}

		public override TextEffectCollection TextEffects {
			get {
				return null;
			}
		}
	}
}
