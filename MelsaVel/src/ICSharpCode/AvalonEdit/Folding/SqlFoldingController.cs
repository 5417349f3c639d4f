using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>
    /// SQL folding of one editor: computes the fold ranges of its text (SqlFoldingRangeProvider),
    /// keeps which are collapsed (SqlFoldingStateMachine), shows them through a FoldingManager with
    /// a folding margin and fold placeholders, and answers clicks on markers and placeholders.
    /// Collapsed folds are named by their range ids, which are the keys the editor persists.
    /// </summary>
    public sealed class SqlFoldingController : IFoldingInteraction, IDisposable
    {
        /// <summary>How much of the hidden text the placeholder preview is built from.</summary>
        private const int PreviewSourceLength = 200;

        private readonly TextEditor editor;
        private readonly SqlFoldingRangeProvider provider = new SqlFoldingRangeProvider();
        private readonly SqlFoldingStateMachine state = new SqlFoldingStateMachine();
        private readonly FoldingMargin margin = new FoldingMargin();
        private readonly FoldingElementGenerator generator = new FoldingElementGenerator();
        private readonly Dictionary<FoldingSection, SqlFoldRange> rangesBySection = new Dictionary<FoldingSection, SqlFoldRange>();
        private TextDocument document;
        private FoldingManager manager;
        private int batchDepth;
        private bool recomputePending;
        private bool disposed;

        public SqlFoldingController(TextEditor editor)
        {
            this.editor = editor ?? throw new ArgumentNullException("editor");
            editor.TextArea.LeftMargins.Add(margin);
            editor.TextArea.TextView.ElementGenerators.Add(generator);
            editor.DocumentChanged += EditorDocumentChanged;
            AttachDocument(editor.Document);
        }

        /// <summary>Raised when the user folded or unfolded something (marker, placeholder, reveal).</summary>
        public event EventHandler FoldStateChanged;

        /// <summary>Raised when an edit opened a collapsed fold.</summary>
        public event EventHandler FoldStateDirty;

        /// <summary>Raised after the ranges were computed again and the collapsed folds matched to them.</summary>
        public event EventHandler FoldStateReconciled;

        public IReadOnlyCollection<string> GetCollapsedRangeKeys()
        {
            return state.CollapsedIds;
        }

        /// <summary>
        /// Collapses exactly the folds named by the keys; keys of ranges the text no longer has are
        /// dropped.
        /// </summary>
        public void RestoreState(IEnumerable<string> keys)
        {
            if (disposed) return;
            state.Reset();
            foreach (string key in keys ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(key)) state.SetCollapsed(key, true);
            }
            ApplyToManager();
        }

        /// <summary>Expands every fold; the ranges stay.</summary>
        public void ResetState()
        {
            if (disposed) return;
            state.Reset();
            ApplyToManager();
        }

        /// <summary>
        /// Computes the ranges of the current text again. Collapsed folds are carried over by kind
        /// and start (their ids may change); inside a batch this waits for its end.
        /// </summary>
        public void RecomputeRanges()
        {
            if (disposed || document == null) return;
            if (batchDepth > 0)
            {
                recomputePending = true;
                return;
            }
            recomputePending = false;

            var snapshots = new List<SqlFoldingRangeStateSnapshot>();
            foreach (KeyValuePair<FoldingSection, SqlFoldRange> pair in rangesBySection)
            {
                // The section's start has followed the edits since the ranges were computed.
                if (state.IsCollapsed(pair.Value.Id) && pair.Key.Length > 0)
                {
                    snapshots.Add(new SqlFoldingRangeStateSnapshot(pair.Value.Kind, pair.Key.StartOffset));
                }
            }

            IReadOnlyList<SqlFoldRange> ranges = provider.GetRanges(document.Text, editor.Options.IndentationSize, SqlFoldingDialect.Generic);
            IReadOnlyCollection<string> collapsed = SqlFoldingStateReconciler.MatchCollapsedRangeIds(snapshots, ranges);
            state.SynchronizeRanges(ranges);
            state.Reset();
            foreach (string id in collapsed)
            {
                state.SetCollapsed(id, true);
            }
            ApplyToManager();
            FoldStateReconciled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Redraws markers and placeholders, as after a theme change.</summary>
        public void RefreshVisuals()
        {
            if (disposed) return;
            margin.InvalidateVisual();
            editor.TextArea.TextView.Redraw();
        }

        /// <summary>
        /// The first commit holds no code that marks an error on a fold, so there is no error
        /// highlight to clear.
        /// </summary>
        public void ClearErrorHighlight()
        {
        }

        /// <summary>Starts a run of edits after which the ranges are computed once (EndBatchMutation).</summary>
        public void BeginBatchMutation()
        {
            batchDepth++;
        }

        public void EndBatchMutation()
        {
            if (batchDepth == 0) return;
            batchDepth--;
            if (batchDepth == 0 && recomputePending) RecomputeRanges();
        }

        /// <summary>Expands the collapsed folds that hide any of [start, start + length).</summary>
        public void RevealRange(int start, int length)
        {
            if (disposed || start < 0 || length < 0) return;
            string[] expanded = state.RevealOverlapping(start, length);
            if (expanded.Length == 0) return;
            ApplyToManager();
            FoldStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            editor.DocumentChanged -= EditorDocumentChanged;
            DetachDocument();
            editor.TextArea.LeftMargins.Remove(margin);
            editor.TextArea.TextView.ElementGenerators.Remove(generator);
            editor.TextArea.TextView.Redraw();
        }

        // IFoldingInteraction

        public FoldingMarkerPresentation GetMarkerPresentation(FoldingAnchorGroup group, bool isRulerHovered, bool isRowHovered)
        {
            SqlFoldRange[] ranges = RangesOf(group);
            if (ranges.Length == 0) return null;
            int anchor = ranges[0].AnchorOffset;
            SqlFoldMarkerState marker = SqlFoldingMarkerPolicy.GetMarkerState(
                state.Ranges.Where(range => range.AnchorOffset == anchor),
                state.CollapsedIds,
                isRulerHovered,
                isRowHovered);
            return new FoldingMarkerPresentation(marker.IsVisible, marker.Direction, BrushFor(marker.ThemeRole));
        }

        public void OnMarkerClick(FoldingAnchorGroup group)
        {
            SqlFoldRange[] ranges = RangesOf(group);
            if (ranges.Length == 0) return;
            state.ToggleMarker(ranges[0].AnchorOffset);
            ApplyToManager();
            FoldStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Of folded sections that overlap, the outermost one shows its placeholder.</summary>
        public FoldingSection SelectPlaceholderSection(IList<FoldingSection> foldedSections)
        {
            return foldedSections?.OrderBy(section => section.StartOffset)
                .ThenByDescending(section => section.EndOffset)
                .FirstOrDefault();
        }

        public FoldingPlaceholderPresentation GetPlaceholderPresentation(FoldingSection section, double availableWidth)
        {
            if (section == null || !rangesBySection.TryGetValue(section, out SqlFoldRange range) || document == null) return null;
            int start = Math.Min(section.StartOffset, document.TextLength);
            int length = Math.Min(Math.Min(section.Length, PreviewSourceLength), document.TextLength - start);
            SqlFoldingPlaceholder preview = SqlFoldingPlaceholder.CreatePreview(
                SqlFoldingPlaceholder.WithoutTerminalLineDelimiters(document.GetText(start, length)),
                range.HiddenLineCount);
            return new FoldingPlaceholderPresentation(preview.PreviewText, preview.SuffixText,
                BrushFor(range.Kind == SqlFoldKind.Query ? SqlFoldingThemeRole.Query : SqlFoldingThemeRole.Section),
                availableWidth > 0 ? availableWidth : double.PositiveInfinity);
        }

        public void OnPlaceholderClick(FoldingSection section)
        {
            if (section == null || !rangesBySection.TryGetValue(section, out SqlFoldRange range)) return;
            if (state.ExpandPlaceholder(range.Id).Length == 0) return;
            ApplyToManager();
            FoldStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnPlaceholderLineRemainderClick(FoldingSection section, bool expand)
        {
            if (expand) OnPlaceholderClick(section);
        }

        // Helpers

        private void EditorDocumentChanged(object sender, EventArgs e)
        {
            DetachDocument();
            AttachDocument(editor.Document);
        }

        private void AttachDocument(TextDocument newDocument)
        {
            document = newDocument;
            if (document == null) return;
            manager = new FoldingManager(document) { Interaction = this };
            generator.FoldingManager = manager;
            document.Changed += DocumentTextChanged;
            state.Reset();
            RecomputeRanges();
        }

        private void DetachDocument()
        {
            if (document != null) document.Changed -= DocumentTextChanged;
            manager?.Clear();
            manager = null;
            generator.FoldingManager = null;
            rangesBySection.Clear();
            document = null;
        }

        /// <summary>
        /// An edit at the start or the end of a collapsed fold opens it; the ranges are then
        /// computed again for the new text.
        /// </summary>
        private void DocumentTextChanged(object sender, DocumentChangeEventArgs e)
        {
            SqlFoldingEditDecision decision = SqlFoldingEditPolicy.Evaluate(
                state.Ranges, state.GetCollapsedIdsUnordered(), e.Offset, e.RemovalLength, e.InsertionLength);
            bool opened = false;
            foreach (string id in decision.RevealIds)
            {
                opened |= state.SetCollapsed(id, false);
            }
            if (opened) FoldStateDirty?.Invoke(this, EventArgs.Empty);
            RecomputeRanges();
        }

        /// <summary>Gives the FoldingManager one section per range, folded as the state says.</summary>
        private void ApplyToManager()
        {
            if (manager == null) return;
            IReadOnlyList<SqlFoldRange> ranges = state.Ranges;
            List<SqlFoldRange> shown = ranges
                .Where(range => range.EndOffset <= document.TextLength && range.EndOffset > range.StartOffset)
                .OrderBy(range => range.StartOffset)
                .ThenByDescending(range => range.EndOffset)
                .ToList();
            manager.UpdateFoldings(shown.Select(range => new NewFolding(range.StartOffset, range.EndOffset)
            {
                Name = range.AnchorText,
                DefaultClosed = state.IsCollapsed(range.Id)
            }).ToList(), -1);

            // Sections come back in the order given; ranges with the same span are matched in turn.
            rangesBySection.Clear();
            var pending = new Queue<SqlFoldRange>(shown);
            foreach (FoldingSection section in manager.AllFoldings)
            {
                if (pending.Count == 0) break;
                SqlFoldRange range = pending.Dequeue();
                rangesBySection[section] = range;
                section.IsFolded = state.IsCollapsed(range.Id);
            }
            RefreshVisuals();
        }

        private SqlFoldRange[] RangesOf(FoldingAnchorGroup group)
        {
            if (group == null) return new SqlFoldRange[0];
            return group.Sections
                .Where(section => section != null && rangesBySection.ContainsKey(section))
                .Select(section => rangesBySection[section])
                .ToArray();
        }

        /// <summary>
        /// Markers take the editor's text colour; a hovered row's marker is drawn half-transparent.
        /// </summary>
        private Brush BrushFor(SqlFoldingThemeRole role)
        {
            Brush foreground = editor.Foreground;
            if (role == SqlFoldingThemeRole.None) return Brushes.Transparent;
            if (role != SqlFoldingThemeRole.RowHover) return foreground;
            Brush hover = foreground.CloneCurrentValue();
            hover.Opacity = foreground.Opacity * 0.5;
            hover.Freeze();
            return hover;
        }
    }
}
