// Stands in for AvalonEdit's folding model (FoldingManager, FoldingSection, NewFolding): fold sections of a
// document whose offsets follow its edits and that can be folded. The text views that show a manager
// (through a FoldingElementGenerator) and their folding margins draw it again when a section changes.
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>A folding to create: a range and the title shown when it is folded.</summary>
    public class NewFolding : ISegment
    {
        public NewFolding() { }

        public NewFolding(int start, int end)
        {
            if (start > end) throw new ArgumentException("'start' must be less than or equal to 'end'");
            StartOffset = start;
            EndOffset = end;
        }

        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
        public string Name { get; set; }
        public bool DefaultClosed { get; set; }

        int ISegment.Offset { get { return StartOffset; } }
        int ISegment.Length { get { return EndOffset - StartOffset; } }
    }

    /// <summary>A folded or unfolded range of a <see cref="FoldingManager"/>'s document.</summary>
    public sealed class FoldingSection : TextSegment
    {
        private readonly FoldingManager manager;
        private bool isFolded;
        private string title;

        internal FoldingSection(FoldingManager manager, int startOffset, int endOffset)
        {
            this.manager = manager;
            StartOffset = startOffset;
            Length = endOffset - startOffset;
        }

        public bool IsFolded {
            get { return isFolded; }
            set {
                if (isFolded == value) return;
                isFolded = value;
                manager.OnFoldingChanged();
            }
        }

        /// <summary>The text shown in place of the folded range.</summary>
        public string Title {
            get { return title; }
            set {
                if (title == value) return;
                title = value;
                if (isFolded) manager.OnFoldingChanged();
            }
        }

        internal void SetState(bool folded, string newTitle)
        {
            isFolded = folded;
            title = newTitle;
        }
    }

    /// <summary>The foldings of one document, kept in order of start offset and moved with its edits.</summary>
    public class FoldingManager
    {
        private readonly TextDocument document;
        private readonly List<FoldingSection> foldings = new List<FoldingSection>();

        public FoldingManager(TextDocument document)
        {
            this.document = document ?? throw new ArgumentNullException("document");
            document.Changed += DocumentChanged;
        }

        public TextDocument Document { get { return document; } }

        /// <summary>Presents markers and placeholders and handles clicks on them (null: the default behaviour).</summary>
        public IFoldingInteraction Interaction { get; set; }

        public IEnumerable<FoldingSection> AllFoldings { get { return foldings.ToArray(); } }

        public void Clear()
        {
            if (foldings.Count == 0) return;
            foldings.Clear();
            OnFoldingChanged();
        }

        /// <summary>
        /// Replaces the foldings by <paramref name="newFoldings"/> (ordered by start offset). A folding
        /// whose range already exists keeps its folded state; new ones start as their DefaultClosed says.
        /// With <paramref name="firstErrorOffset"/> >= 0, the foldings after that offset are kept as they are.
        /// </summary>
        public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
        {
            if (newFoldings == null) throw new ArgumentNullException("newFoldings");
            if (firstErrorOffset < 0) firstErrorOffset = int.MaxValue;
            var old = foldings.Where(f => f.StartOffset < firstErrorOffset).ToList();
            var kept = foldings.Where(f => f.StartOffset >= firstErrorOffset).ToList();
            var result = new List<FoldingSection>();
            int previousStart = -1;
            foreach (NewFolding folding in newFoldings) {
                if (folding.StartOffset < previousStart) throw new ArgumentException("newFoldings must be sorted by start offset");
                previousStart = folding.StartOffset;
                if (folding.StartOffset >= firstErrorOffset) break;
                if (folding.StartOffset == folding.EndOffset || folding.EndOffset > document.TextLength) continue;
                FoldingSection section = old.FirstOrDefault(f => f.StartOffset == folding.StartOffset && f.EndOffset == folding.EndOffset);
                if (section != null) {
                    old.Remove(section);
                } else {
                    section = new FoldingSection(this, folding.StartOffset, folding.EndOffset);
                    section.SetState(folding.DefaultClosed, folding.Name);
                }
                section.SetState(section.IsFolded, folding.Name);
                result.Add(section);
            }
            foldings.Clear();
            foldings.AddRange(result);
            foldings.AddRange(kept);
            OnFoldingChanged();
        }

        /// <summary>Raised when a folding was added, removed, folded or unfolded, for the views that show the manager.</summary>
        internal event EventHandler FoldingsChanged;

        internal void OnFoldingChanged()
        {
            FoldingsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void DocumentChanged(object sender, DocumentChangeEventArgs e)
        {
            bool removed = false;
            for (int i = foldings.Count - 1; i >= 0; i--) {
                FoldingSection section = foldings[i];
                section.UpdateOnChange(e.Offset, e.RemovalLength, e.InsertionLength);
                // a folding whose text was removed entirely goes away
                if (section.Length == 0) {
                    foldings.RemoveAt(i);
                    removed = true;
                }
            }
            if (removed) OnFoldingChanged();
        }
    }
}
