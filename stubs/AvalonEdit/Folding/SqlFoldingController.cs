// Stands in for SqlFoldingController of the app's modified AvalonEdit copy: binds the SQL folding engine
// of src/ICSharpCode/AvalonEdit/Folding (range provider, state machine, edit policy, reconciler) to a
// TextEditor, through a FoldingManager on its document. No marker rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Folding
{
    public sealed class SqlFoldingController : IDisposable
    {
        private readonly TextEditor editor;
        private readonly SqlFoldingRangeProvider provider = new SqlFoldingRangeProvider();
        private readonly SqlFoldingStateMachine state = new SqlFoldingStateMachine();
        private readonly FoldingElementGenerator generator = new FoldingElementGenerator();
        private readonly Dictionary<string, FoldingSection> sectionsById = new Dictionary<string, FoldingSection>(StringComparer.Ordinal);
        private TextDocument document;
        private FoldingManager manager;
        private int batchDepth;
        private bool recomputePending;
        private bool disposed;

        public SqlFoldingController(TextEditor editor)
        {
            this.editor = editor ?? throw new ArgumentNullException("editor");
            editor.DocumentChanged += EditorDocumentChanged;
            editor.TextArea.TextView.ElementGenerators.Insert(0, generator);
            Attach(editor.Document);
        }

        /// <summary>Raised when folds were collapsed or expanded by the user's action (to be saved).</summary>
        public event EventHandler FoldStateChanged;

        /// <summary>Raised when an edit changed which folds are collapsed (saved later).</summary>
        public event EventHandler FoldStateDirty;

        /// <summary>Raised when the folds were worked out again and the collapsed ones carried over.</summary>
        public event EventHandler FoldStateReconciled;

        /// <summary>The ids of the collapsed folds, in ordinal order.</summary>
        public IReadOnlyCollection<string> GetCollapsedRangeKeys()
        {
            return state.CollapsedIds;
        }

        /// <summary>Collapses exactly the folds whose ids are given (ids not present are ignored).</summary>
        public void RestoreState(IEnumerable<string> foldedRanges)
        {
            if (foldedRanges == null) throw new ArgumentNullException("foldedRanges");
            state.Reset();
            foreach (string id in foldedRanges)
                if (id != null) state.SetCollapsed(id, true);
            Apply();
        }

        /// <summary>Expands all folds.</summary>
        public void ResetState()
        {
            state.Reset();
            Apply();
        }

        /// <summary>Expands the collapsed folds that overlap the range (so found or selected text shows).</summary>
        public void RevealRange(int startOffset, int length)
        {
            if (state.RevealOverlapping(Math.Max(0, startOffset), Math.Max(0, length)).Length == 0) return;
            Apply();
            FoldStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Works the fold ranges out again from the text, carrying the collapsed state over.</summary>
        public void RecomputeRanges()
        {
            if (disposed || document == null) return;
            recomputePending = false;
            var before = new HashSet<string>(state.CollapsedIds, StringComparer.Ordinal);
            // a collapsed fold is known again by its kind and its start, which the document kept up to date
            var snapshots = new List<SqlFoldingRangeStateSnapshot>();
            foreach (SqlFoldRange range in state.Ranges)
                if (state.IsCollapsed(range.Id) && sectionsById.TryGetValue(range.Id, out FoldingSection section) && section.Length > 0)
                    snapshots.Add(new SqlFoldingRangeStateSnapshot(range.Kind, section.StartOffset));
            IReadOnlyList<SqlFoldRange> ranges = provider.GetRanges(document.Text, editor.Options.IndentationSize, SqlFoldingDialect.Generic);
            state.SynchronizeRanges(ranges);
            foreach (string id in SqlFoldingStateReconciler.MatchCollapsedRangeIds(snapshots, ranges))
                state.SetCollapsed(id, true);
            Apply();
            if (!before.SetEquals(state.CollapsedIds))
                FoldStateReconciled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Holds recomputation back until <see cref="EndBatchMutation"/> (for many edits in a row).</summary>
        public void BeginBatchMutation()
        {
            batchDepth++;
        }

        public void EndBatchMutation()
        {
            if (batchDepth == 0) return;
            if (--batchDepth == 0 && recomputePending)
                RecomputeRanges();
        }

        /// <summary>Draws the folds again (after a theme or font change).</summary>
        public void RefreshVisuals()
        {
            editor.TextArea.TextView.Redraw();
        }

        /// <summary>Takes away the error mark of a fold that held a failed statement, and redraws.</summary>
        public void ClearErrorHighlight()
        {
            RefreshVisuals();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            editor.DocumentChanged -= EditorDocumentChanged;
            editor.TextArea.TextView.ElementGenerators.Remove(generator);
            Detach();
        }

        private void EditorDocumentChanged(object sender, EventArgs e)
        {
            Detach();
            state.Reset();
            Attach(editor.Document);
        }

        private void Attach(TextDocument newDocument)
        {
            document = newDocument;
            if (document == null) return;
            manager = new FoldingManager(document);
            generator.FoldingManager = manager;
            document.Changing += DocumentChanging;
            document.Changed += DocumentChanged;
            RecomputeRanges();
        }

        private void Detach()
        {
            if (document != null) {
                document.Changing -= DocumentChanging;
                document.Changed -= DocumentChanged;
            }
            generator.FoldingManager = null;
            manager?.Clear();
            manager = null;
            sectionsById.Clear();
            document = null;
        }

        // An edit at a collapsed fold's start or end opens it; one inside leaves it to the recompute.
        private void DocumentChanging(object sender, DocumentChangeEventArgs e)
        {
            SqlFoldingEditDecision decision = SqlFoldingEditPolicy.Evaluate(state.Ranges, state.CollapsedIds, e.Offset, e.RemovalLength, e.InsertionLength);
            bool revealed = false;
            foreach (string id in decision.RevealIds)
                revealed |= state.SetCollapsed(id, false);
            if (revealed)
                FoldStateDirty?.Invoke(this, EventArgs.Empty);
        }

        private void DocumentChanged(object sender, DocumentChangeEventArgs e)
        {
            if (batchDepth > 0) recomputePending = true;
            else RecomputeRanges();
        }

        // puts the state machine's ranges and collapsed state on the folding manager
        private void Apply()
        {
            if (manager == null) return;
            var foldings = new List<NewFolding>();
            foreach (SqlFoldRange range in state.Ranges.OrderBy(r => r.StartOffset).ThenByDescending(r => r.EndOffset)) {
                if (range.EndOffset > document.TextLength) continue;
                SqlFoldingPlaceholder placeholder = SqlFoldingPlaceholder.CreatePreview(range.AnchorText, range.HiddenLineCount);
                foldings.Add(new NewFolding(range.StartOffset, range.EndOffset) {
                    Name = placeholder.PreviewText + placeholder.SuffixText,
                    DefaultClosed = state.IsCollapsed(range.Id)
                });
            }
            manager.UpdateFoldings(foldings, -1);
            sectionsById.Clear();
            List<FoldingSection> sections = manager.AllFoldings.ToList();
            foreach (SqlFoldRange range in state.Ranges) {
                FoldingSection section = sections.FirstOrDefault(s => s.StartOffset == range.StartOffset && s.EndOffset == range.EndOffset && !sectionsById.ContainsValue(s));
                if (section == null) continue;
                section.IsFolded = state.IsCollapsed(range.Id);
                sectionsById[range.Id] = section;
            }
            editor.TextArea.TextView.Redraw();
        }
    }
}
