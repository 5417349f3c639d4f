/*
 * Holds a fixed list of related folding sections and treats the first one as primary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ICSharpCode.AvalonEdit.Folding
{
	/// <summary>
	/// Groups related folding sections.
	/// </summary>
	public sealed class FoldingAnchorGroup
	{
		private readonly ReadOnlyCollection<FoldingSection> sections;
		internal FoldingAnchorGroup(IList<FoldingSection> sections)
		{
			if (sections == null)
				throw new ArgumentNullException("sections");
			// Copying the list first means later edits to the caller's list never reach Sections.
			this.sections = new List<FoldingSection>(sections).AsReadOnly();
		}
		public ReadOnlyCollection<FoldingSection> Sections {
			get { return sections; }
		}
		public FoldingSection PrimarySection {
			// Null for an empty group.
			get { return sections.Count > 0 ? sections[0] : null; }
		}
	}
}
