/*
 * Shows MongoDB query results as a virtualized list of editable JSON document cards and writes
 * edited cards back to the database. SetProjectionAsync builds each row's JSON on a worker thread,
 * reuses card models that share a source row, and replaces the edit session; ShowCardsAsync then
 * filters the models by the header query into the bound visible collection. Card edits raise
 * DraftChanged, and a lost focus or an explicit flush prepares drafts through the session, applies
 * them via MongoEditCoordinator, then accepts or discards them. Only one flush runs at a time, and
 * a commit-revision check drops any flush that another commit has overtaken.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument
{
    /**
     * A scrolling, virtualized stack of document cards: one large JSON editor per document, with a
     * draft per card.
     */
    internal sealed class MongoJsonView : UserControl, IMongoDocumentView
    {
        /// <summary>
        /// Target of applied batches and of the one-step database undo and redo in TryDatabaseUndo.
        /// </summary>
        private readonly DatabaseService Database;
        private readonly Grid Root = new Grid();
        private readonly DocumentViewHeader header = new DocumentViewHeader(false);
        private readonly TextBlock Status = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        private readonly DocumentCardList Cards;
        /// <summary>
        /// Bound to the card list; holds the models that pass the current search, in row order.
        /// </summary>
        private readonly ObservableCollection<DocumentCardModel> visible = new ObservableCollection<DocumentCardModel>();
        /// <summary>
        /// Every card model for the current projection in row order, including cards hidden by the
        /// search.
        /// </summary>
        private List<DocumentCardModel> models = new List<DocumentCardModel>();
        /// <summary>
        /// Drafts whose text passed preparation, kept until Accepted records that text as accepted;
        /// Discard and Accepted clear it.
        /// </summary>
        private List<(DocumentCardModel, string)> prepared = new List<(DocumentCardModel, string)>();
        /// <summary>
        /// Cancels the running search whenever a new one starts or the view resets.
        /// </summary>
        private CancellationTokenSource search;
        /// <summary>
        /// Set by CleanUp so that async work finishing afterwards leaves the view alone.
        /// </summary>
        private bool removed;
        /// <summary>
        /// Exposed through IsCapturing; cleared when a projection is applied or a load is
        /// abandoned.
        /// </summary>
        private bool capturing;
        /// <summary>
        /// The HasDraft value last announced, so DraftChanged fires only when the state flips.
        /// </summary>
        private bool reportedDraft;
        /// <summary>
        /// Completion of the flush in progress, or null; later flushes await it before starting.
        /// </summary>
        private TaskCompletionSource<bool> flushing;
        /// <summary>
        /// Row whose card is selected and focused the next time a load shows it.
        /// </summary>
        private RowInterface reveal;

        internal MongoEditSession Session { get; private set; }
        /// <summary>
        /// Scans all models, not just the visible ones, so drafts hidden by a search still count.
        /// </summary>
        internal bool HasDraft => models.Any(m => m.HasDraft);
        internal bool HasWarmCache => Session != null && !HasDraft;
        internal bool IsCapturing => capturing;
        internal DocumentViewPalette Palette { get; private set; } = DocumentViewPalette.Current;
        internal JsonFoldingInteraction Interaction { get; } = new JsonFoldingInteraction();

        public Func<bool> CommitInProgress { get; set; }
        public Func<long> CommitRevision { get; set; }
        public Func<Task> FinishOtherEditors { get; set; }
        public event EventHandler Applied;
        public event EventHandler DraftChanged;
        internal event EventHandler<DocumentSelectionEventArgs> DocumentSelectionChanged;
        public FrameworkElement Element => this;
        MongoEditSession IMongoDocumentView.Session => Session;
        bool IMongoDocumentView.HasDraft => HasDraft;
        bool IMongoDocumentView.HasWarmCache => HasWarmCache;

        /// <summary>
        /// The header takes the top grid row, and the card list and status text share the second
        /// row, so the status text sits over the list.
        /// </summary>
        internal MongoJsonView(DatabaseService database)
        {
            Database = database;
            Cards = new DocumentCardList(this) { ItemsSource = visible };
            Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Root.RowDefinitions.Add(new RowDefinition());
            Root.Children.Add(header);
            Grid.SetRow(Cards, 1);
            Root.Children.Add(Cards);
            Grid.SetRow(Status, 1);
            Root.Children.Add(Status);
            Status.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            Content = Root;
            header.ToggleClicked += (s, e) => ToggleAll();
            header.SearchChanged += (s, e) => RunSearch();
            Cards.SelectionChanged += CardSelected;
            ApplyPalette();
        }

        /// <summary>
        /// Takes a fresh snapshot of the current palette and passes its text brush to the shared
        /// folding interaction.
        /// </summary>
        private void ApplyPalette()
        {
            Palette = DocumentViewPalette.Current;
            Interaction.Text = Palette.Text;
            Root.Background = Palette.Body;
            header.ReloadTheme();
        }

        public void ReloadTheme()
        {
            ApplyPalette();
            // Unrealized items give a null container, which OfType drops, so only generated cards
            // are restyled.
            foreach (var item in Cards.Items.Cast<object>().Select(Cards.ItemContainerGenerator.ContainerFromItem).OfType<DocumentCardItem>())
            {
                item.ApplyLook();
            }
        }

        public void FocusView() => Cards.Focus();
        internal void FocusSearch() => header.FocusSearch();

        /// <summary>
        /// Sets the capture flag and restyles the realized cards so they can read it through
        /// IsCapturing.
        /// </summary>
        public void BeginCapture()
        {
            capturing = true;
            foreach (var item in RealizedItems()) { item.ApplyLook(); }
        }

        /// <summary>
        /// Only visible models that currently have a generated container.
        /// </summary>
        private IEnumerable<DocumentCardItem> RealizedItems() =>
            visible.Select(m => Cards.ItemContainerGenerator.ContainerFromItem(m)).OfType<DocumentCardItem>();

        public void ShowLoading()
        {
            Status.Text = Localizer.Localized("Loading_dots");
            Status.Visibility = Visibility.Visible;
            BeginCapture();
        }

        public void ShowUnavailable()
        {
            // Drops every card and the session first, so the message never sits over stale
            // documents.
            Reset();
            Status.Text = Localizer.Localized("Mongo_json_unavailable");
            Status.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The JSON texts are built on the thread pool and then checked for staleness. For example,
        /// models for rows A, B, C and a new projection C, A, D: C and A are reused with Row 0 and
        /// 1, D gets a new model, and B is released.
        /// </summary>
        public async Task SetProjectionAsync(MongoDocumentProjection projection, CancellationToken token)
        {
            var previous = Session;
            var texts = await Task.Run(() => Enumerable.Range(0, projection.Rows.Length).Select(r => MongoJsonText.Document(projection, r)).ToArray(), token);
            token.ThrowIfCancellationRequested();
            // The load is dropped if the view was removed, the projection is no longer current,
            // another load swapped the session meanwhile, or any card holds a draft, so unsaved
            // edits are never overwritten.
            if (removed || !projection.IsCurrent() || !ReferenceEquals(Session, previous) || HasDraft)
            {
                // A cancelled capture is reported by its task; the committed card stack stays.
                if (capturing && !removed) { capturing = false; foreach (var item in RealizedItems()) { item.ApplyLook(); } }
                return;
            }
            // Keyed by source row object; duplicates keep their first model, and models without a
            // source are not keyed, so they are released below.
            var byRow = models.Where(m => m.Source != null).GroupBy(m => m.Source).ToDictionary(g => g.Key, g => g.First());
            var updated = new List<DocumentCardModel>(projection.Rows.Length);
            for (var r = 0; r < projection.Rows.Length; r++)
            {
                var source = projection.Rows[r].Row;
                if (byRow.TryGetValue(source, out var model))
                {
                    // Text is replaced only when it differs from the accepted text, so unchanged
                    // cards keep their content untouched.
                    if (!string.Equals(model.AcceptedText, texts[r], StringComparison.Ordinal)) { model.Replace(texts[r]); }
                    model.Row = r;
                }
                else
                {
                    model = CreateModel(r, texts[r], source);
                }
                // One-based label, so row 0 shows "1".
                model.Ordinal = (r + 1).ToString(CultureInfo.InvariantCulture);
                updated.Add(model);
            }
            // Models left out of the new list lose their Edited handler and foldings.
            foreach (var model in models.Except(updated)) { Release(model); }
            models = updated;
            Session?.Dispose();
            Session = new MongoEditSession(projection);
            capturing = false;
            Status.Visibility = Visibility.Collapsed;
            // Awaited so that the selection and reveal below work on the filtered visible list.
            await ShowCardsAsync();
            if (Cards.SelectedItem == null && visible.Count > 0)
            {
                Cards.SelectedItem = visible[0];
            }
            foreach (var item in RealizedItems()) { item.ApplyLook(); }
            RevealAdded();
        }

        /** A request to add opens its card right after it is refreshed in. */
        internal void RevealWhenShown(RowInterface row) => reveal = row;

        /// <summary>
        /// The pending row stays set until a load actually shows its card. Editor focus is deferred
        /// to Loaded priority because the container may only exist after ScrollIntoView has laid
        /// out.
        /// </summary>
        private void RevealAdded()
        {
            if (reveal == null) { return; }
            var added = visible.FirstOrDefault(m => ReferenceEquals(m.Source, reveal));
            if (added == null) { return; }
            reveal = null;
            Cards.SelectedItem = added;
            Cards.ScrollIntoView(added);
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                (Cards.ItemContainerGenerator.ContainerFromItem(added) as DocumentCardItem)?.FocusEditor()));
        }

        private DocumentCardModel CreateModel(int row, string text, RowInterface source)
        {
            // A source that will be inserted marks the card as new. A new card also follows the
            // header's collapsed state.
            var model = new DocumentCardModel(row, text, source, source != null && source.WillInsert);
            model.Foldings.Interaction = Interaction;
            model.UpdateFolds();
            if (!header.IsExpanded) { model.FoldAll(true); }
            model.Edited += CardEdited;
            return model;
        }

        /// <summary>
        /// Detaches the edit handler so a dropped model no longer reports drafts.
        /// </summary>
        private void Release(DocumentCardModel model)
        {
            model.Edited -= CardEdited;
            model.Foldings.Clear();
        }

        /// <summary>
        /// Cancels any search, drops all models and the session, then reports the draft state,
        /// which becomes clean once the models are gone.
        /// </summary>
        public void Reset()
        {
            search?.Cancel();
            foreach (var model in models) { Release(model); }
            models = new List<DocumentCardModel>();
            visible.Clear();
            prepared.Clear();
            Session?.Dispose();
            Session = null;
            NotifyDraftState();
        }

        public void CleanUp()
        {
            // Set first so pending awaits see it, then every event and callback is cleared so
            // outside handlers are no longer referenced.
            removed = true;
            header.CleanUp();
            Reset();
            Applied = null;
            DraftChanged = null;
            DocumentSelectionChanged = null;
            FinishOtherEditors = null;
            CommitInProgress = null;
            CommitRevision = null;
        }

        private void ToggleAll()
        {
            // Applies to every model, including those hidden by the search, so the state holds
            // when the filter changes.
            var expanded = !header.IsExpanded;
            header.SetExpanded(expanded);
            foreach (var model in models) { model.FoldAll(!expanded); }
        }

        internal DocumentSelectionEventArgs CurrentSelection
        {
            get
            {
                // Falls back to None when nothing is selected, the card has no source row, or no
                // session exists.
                var model = Cards.SelectedItem as DocumentCardModel;
                return model?.Source != null && Session != null
                    ? new DocumentSelectionEventArgs(model.Source, null)
                    : DocumentSelectionEventArgs.None;
            }
        }

        private void CardSelected(object sender, SelectionChangedEventArgs e)
        {
            DocumentSelectionChanged?.Invoke(this, CurrentSelection);
        }

        internal void Select(DocumentCardModel model)
        {
            // Picking the card that is already selected raises no SelectionChanged, so the event
            // is raised here directly.
            if (Cards.SelectedItem == (object)model)
            {
                DocumentSelectionChanged?.Invoke(this, CurrentSelection);
                return;
            }
            Cards.SelectedItem = model;
        }

        private void CardEdited(object sender, EventArgs e)
        {
            // Every keystroke bumps the session's draft state, but DraftChanged fires only on a
            // change between clean and dirty.
            Session?.TextChanged();
            NotifyDraftState();
        }

        private void NotifyDraftState()
        {
            var dirty = HasDraft;
            // For example, a second edit to an already dirty view returns here without raising the
            // event.
            if (reportedDraft == dirty) { return; }
            reportedDraft = dirty;
            DraftChanged?.Invoke(this, EventArgs.Empty);
        }

        internal async void CardLostFocus(DocumentCardModel model)
        {
            // Taken before yielding; if a commit lands during the yield, the revision differs and
            // the flush is skipped.
            var revision = CommitRevision?.Invoke();
            // Clicking outside the view first lets pointer-activated commands run, so any flush
            // stays visible to them instead of being skipped by a busy flag.
            await Dispatcher.Yield(DispatcherPriority.Background);
            ContextMenu menu = null;
            // When focus moved into a context menu, the flush waits until the menu closes and then
            // reruns this check.
            if (Keyboard.FocusedElement is DependencyObject focused)
            {
                menu = ViewUtils.VisualUpwardSearch<ContextMenu>(focused);
                if (menu != null)
                {
                    menu.Closed += OnClosed;
                    return;
                }
            }
            // Flushes only this card, and only when it still has a draft, no commit is running or
            // has happened, and its editor has not taken focus back.
            if (!removed && model.HasDraft && !(CommitInProgress?.Invoke() ?? false) && CommitRevision?.Invoke() == revision
                && !RealizedItems().Any(item => ReferenceEquals(item.Model, model) && item.IsEditorFocused))
            {
                await FlushCardsAsync(MongoFlushReason.LostFocus, model);
            }

            // Unsubscribes itself first, so each menu retriggers the check only once.
            void OnClosed(object s, RoutedEventArgs args)
            {
                menu.Closed -= OnClosed;
                CardLostFocus(model);
            }
        }

        internal bool TryDatabaseUndo(DocumentCardModel model, bool redo)
        {
            // An editor's own edits undo while the card is being edited; empty cards, drafts, and
            // edits from other views undo the committed database one step.
            var undo = model.Document.UndoStack;
            // A database step is taken only when the editor has nothing to undo or redo and no
            // card holds a draft.
            if ((redo ? undo.CanRedo : undo.CanUndo) || HasDraft) { return false; }
            if (redo) { Database.Redo(1); } else { Database.Undo(1); }
            return true;
        }

        private void RunSearch()
        {
            // Fire-and-forget; a newer search cancels this one.
            _ = ShowCardsAsync();
        }

        private async Task ShowCardsAsync()
        {
            search?.Cancel();
            var query = header.Query;
            var projection = Session?.Projection;
            // An empty query or a missing session shows every model.
            IEnumerable<DocumentCardModel> matched = models;
            if (query.Length > 0 && projection != null)
            {
                var cancellation = new CancellationTokenSource();
                search = cancellation;
                List<MongoTreeMatch> results;
                try
                {
                    // The search runs against the projection captured above, and its match rows
                    // map onto each model's Row.
                    results = await Task.Run(() => MongoTreeSearch.Run(projection, query, cancellation.Token, out var _), cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // Drops results when a newer search started or the projection changed while the
                // search ran.
                if (cancellation.IsCancellationRequested || !ReferenceEquals(projection, Session?.Projection)) { return; }
                var rows = new HashSet<int>(results.Select(m => m.Row));
                matched = models.Where(m => rows.Contains(m.Row));
            }
            // Keep models the result set still holds in place, inserting and removing only deltas,
            // so the list does not rebuild or rescroll on every keystroke.
            var desired = matched.ToList();
            // For example, visible A, B, C and desired C, A: at index 0 C is moved from 2 to 0,
            // giving C, A, B; A already matches at 1; then the trailing B is removed.
            for (var i = 0; i < desired.Count; i++)
            {
                if (i < visible.Count && ReferenceEquals(visible[i], desired[i])) { continue; }
                var found = visible.IndexOf(desired[i]);
                if (found > i) { visible.Move(found, i); } else { visible.Insert(i, desired[i]); }
            }
            while (visible.Count > desired.Count) { visible.RemoveAt(visible.Count - 1); }
        }

        public async Task<MongoPreparedEdit> PrepareAsync()
        {
            // The flag is true only when a new card's text is invalid. The edit is then returned
            // with an Invalid outcome, keeping its session and revision.
            var (edit, invalid) = await PrepareCardsAsync();
            if (edit == null || !invalid) { return edit; }
            Alert.ShowInMain(Localizer.Localized("Document_new_invalid_message"), Localizer.Localized("Error"));
            return new MongoPreparedEdit(edit.Session, edit.Revision, MongoPrepareOutcome.Invalid, null, null, false);
        }

        /// <summary>
        /// Texts are captured before the await, so the prepared text is exactly what was sent even
        /// if typing continues. Invalid existing cards revert to their accepted text; invalid new
        /// cards keep theirs and are reported through the second element.
        /// </summary>
        private async Task<(MongoPreparedEdit, bool)> PrepareCardsAsync(DocumentCardModel only = null)
        {
            var session = Session;
            if (session == null || !HasDraft) { return (null, false); }
            var drafts = models.Where(m => m.HasDraft && (only == null || m == only))
                .Select(m => (model: m, text: m.Document.Text)).ToList();
            MongoPreparedEdit edit;
            try
            {
                edit = await session.PrepareAsync(drafts.Select(d => new MongoDocumentDraft(d.model.Row, d.text)).ToArray());
            }
            catch (OperationCanceledException)
            {
                return (null, false);
            }
            // When the session changed or the edit is invalid, the cards are left untouched.
            if (!ReferenceEquals(session, Session) || !edit.IsValid) { return (edit, false); }
            var invalid = new HashSet<int>(edit.InvalidRows);
            foreach (var draft in drafts.Where(d => invalid.Contains(d.model.Row) && !d.model.IsNew))
            {
                draft.model.Replace(draft.model.AcceptedText);
            }
            // Only drafts that passed are kept for Accepted to record.
            prepared = drafts.Where(d => !invalid.Contains(d.model.Row)).ToList();
            if (edit.KeysChanged)
            {
                Alert.ShowInMain(Localizer.Localized("Document_keys_not_saved_message"), Localizer.Localized("Document_keys_not_saved_title"));
            }
            NotifyDraftState();
            return (edit, drafts.Any(d => invalid.Contains(d.model.Row) && d.model.IsNew));
        }

        public void Accepted()
        {
            // Records each prepared text as the card's accepted text, so those cards stop counting
            // as drafts.
            foreach (var (model, text) in prepared) { model.Accept(text); }
            prepared.Clear();
            NotifyDraftState();
            Applied?.Invoke(this, EventArgs.Empty);
        }

        public Task<bool> FlushAsync(MongoFlushReason reason) => FlushCardsAsync(reason, null);

        /// <summary>
        /// Returns false when a commit is running or overtook this flush. It returns true when
        /// nothing needed saving, the edit was a no-op, the batch applied, or the drafts were
        /// discarded.
        /// </summary>
        private async Task<bool> FlushCardsAsync(MongoFlushReason reason, DocumentCardModel only)
        {
            if (CommitInProgress?.Invoke() == true) { return false; }
            // Waits in a loop because another waiter may start its own flush as soon as the
            // previous one completes.
            while (flushing != null) { await flushing.Task; }
            if (CommitInProgress?.Invoke() == true) { return false; }
            if (!HasDraft) { return true; }
            // Continuations run asynchronously, so waiters do not resume inline within the finally
            // block below.
            var current = flushing = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var revision = CommitRevision?.Invoke();
            try
            {
                var session = Session;
                var (edit, rejected) = await PrepareCardsAsync(only);
                // Outside SaveAll, new cards whose text was rejected are reverted so they do not
                // block later flushes.
                if (rejected && reason != MongoFlushReason.SaveAll)
                {
                    foreach (var draft in models.Where(m => m.IsNew && m.HasDraft && !prepared.Any(p => p.Item1 == m)))
                    {
                        draft.Replace(draft.AcceptedText);
                    }
                }
                // SaveAll returns false and keeps the drafts; other reasons throw the drafts away.
                if (edit == null || !ReferenceEquals(session, Session) || !edit.IsValid) { return reason != MongoFlushReason.SaveAll && Discard(); }
                if (edit.Outcome == MongoPrepareOutcome.NoOp) { Accepted(); return true; }
                if (FinishOtherEditors != null) { await FinishOtherEditors(); }
                // Rechecked after the other editors finish, so an edit prepared against an older
                // draft revision is never applied.
                if (CommitInProgress?.Invoke() == true || revision != CommitRevision?.Invoke() || edit.Revision != Session?.DraftRevision) { return false; }
                if (MongoEditCoordinator.ApplyPreparedBatch(Database, new[] { edit })) { Accepted(); return true; }
                return reason != MongoFlushReason.SaveAll && Discard();
            }
            finally
            {
                flushing = null;
                current.TrySetResult(true);
            }
        }

        private bool Discard()
        {
            // Reverts every draft, not only those this flush prepared. Always returns true so
            // callers can return its result directly.
            foreach (var model in models.Where(m => m.HasDraft)) { model.Replace(model.AcceptedText); }
            prepared.Clear();
            NotifyDraftState();
            return true;
        }

        /// <summary>
        /// Depth-first search for the first ScrollViewer below parent, not parent itself; returns
        /// null if there is none.
        /// </summary>
        internal static ScrollViewer FindScrollViewer(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer viewer) { return viewer; }
                var nested = FindScrollViewer(child);
                if (nested != null) { return nested; }
            }
            return null;
        }
    }
}
