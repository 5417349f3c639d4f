/*
 * Finds e-mail addresses with the base class's mail pattern and links each one as mailto:,
 * skipping matches that do not form a well-formed absolute URI.
 */
using System;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.MarkdownEditor.Rendering
{
	sealed class MailLinkElementGenerator : LinkElementGenerator
	{
		public MailLinkElementGenerator() : base(defaultMailRegex) { }

		protected override Uri GetUriFromMatch(Match match)
		{
			string url = "mailto:" + match.Value;
			if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
				return null;
			return new Uri(url);
		}
	}
}
