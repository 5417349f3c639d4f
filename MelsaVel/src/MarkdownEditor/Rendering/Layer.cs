using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.MarkdownEditor.Rendering
{
	/// <summary>
	/// Base class for text view layers. Each individual layer can be shown/hidden.
	/// </summary>
	internal class Layer : UIElement
	{
		/// <summary>
		/// The text view this layer belongs to.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
		protected readonly TextView textView;

		/// <summary>
		/// Describes which known layer this instance represents.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
		protected readonly KnownLayer knownLayer;

		/// <summary>
		/// Creates a new Layer instance.
		/// </summary>
		public Layer(TextView textView, KnownLayer knownLayer)
		{
			this.textView = textView;
			this.knownLayer = knownLayer;
			// Layers never take keyboard focus.
			Focusable = false;
		}

		/// <inheritdoc/>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters)
		{
			// Returning null from both hit-test overrides lets mouse input pass through the layer
			// to the elements beneath it.
			return null; // make this element invisible for hit-testing
		}

		/// <inheritdoc/>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
		{
			return null; // make this element invisible for hit-testing
		}

		/// <inheritdoc/>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			// The layer draws nothing of its own. The text view renders whatever belongs to this
			// kind of layer.
			textView.RenderBackground(drawingContext, knownLayer);
		}
	}
}
