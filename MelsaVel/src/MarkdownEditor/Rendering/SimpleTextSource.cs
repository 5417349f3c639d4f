/*
 * Feeds one string to the WPF text formatter as a single run with uniform properties, followed by
 * an end-of-paragraph marker.
 */
using System;
using System.Windows.Media.TextFormatting;

namespace MelsaVel.Source.MarkdownEditor.Rendering
{
	internal sealed class SimpleTextSource : TextSource
	{
		private readonly string text;
		private readonly TextRunProperties properties;

		public SimpleTextSource(string text, TextRunProperties properties)
		{
			this.text = text;
			this.properties = properties;
		}

		public override TextRun GetTextRun(int textSourceCharacterIndex)
		{
			// An index inside the string returns the whole remainder as one run: for "abc", index
			// 1 gives "bc". At or past the end, a one-character paragraph end is returned, which
			// is the first and only run for an empty string.
			if (textSourceCharacterIndex < text.Length)
			{
				return new TextCharacters(text, textSourceCharacterIndex, text.Length - textSourceCharacterIndex, properties);
			}
			else
			{
				return new TextEndOfParagraph(1);
			}
		}

		public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int textSourceCharacterIndex)
		{
			throw new NotImplementedException();
		}

		public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int textSourceCharacterIndexLimit)
		{
			throw new NotImplementedException();
		}
	}
}
