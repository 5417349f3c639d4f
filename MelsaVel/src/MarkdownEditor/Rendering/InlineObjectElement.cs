using System;
using System.Windows;
using System.Windows.Media.TextFormatting;
using MelsaVel.Source.MarkdownEditor.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.MarkdownEditor.Rendering
{
	/// <summary>
	/// Visual line element that renders a UIElement inline with the text.
	/// </summary>
	public class InlineObjectElement : VisualLineElement
	{
		/// <summary>
		/// The element specified in the constructor.
		/// </summary>
		public UIElement Element { get; private set; }

		/// <summary>
		/// Leading inset applied to the caret position next to the inline object.
		/// </summary>
		public static readonly DependencyProperty LeadingCaretInsetProperty =
			DependencyProperty.RegisterAttached("LeadingCaretInset", typeof(double), typeof(InlineObjectElement),
				new PropertyMetadata(0d));

		/// <summary>
		/// Sets the <see cref="LeadingCaretInsetProperty"/>.
		/// </summary>
		public static void SetLeadingCaretInset(DependencyObject element, double value)
		{
			element.SetValue(LeadingCaretInsetProperty, value);
		}

		/// <summary>
		/// Gets the <see cref="LeadingCaretInsetProperty"/>.
		/// </summary>
		public static double GetLeadingCaretInset(DependencyObject element)
		{
			return (double)element.GetValue(LeadingCaretInsetProperty);
		}

		/// <summary>
		/// Creates an InlineObjectElement that will show the specified UIElement.
		/// </summary>
		public InlineObjectElement(int documentLength, UIElement element) : base(1, documentLength)
		{
			// The base constructor gives this element one visual column while it covers
			// documentLength characters of the document, so the caret steps over the whole span in
			// one move.
			if (element == null)
				throw new ArgumentNullException("element");
			Element = element;
		}

		/// <inheritdoc/>
		public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			// The run length of 1 must match the single visual column passed to the base
			// constructor.
			return new InlineObjectRun(1, TextRunProperties, Element);
		}
	}
}
