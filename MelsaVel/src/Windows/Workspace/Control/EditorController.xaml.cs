/*
 * Hosts a query text editor and adds large-document handling, SQL fold persistence, clipboard size
 * limits and a find/replace bar around it. Each document installed in the editor is observed
 * through its Changing and Changed events. These events turn large-document mode on or off by size
 * and keep this control's registration with LargeDocumentMemoryReclaimer in step with the
 * document's estimated memory. SetText, SetDocument and ReplaceDocument do the same bookkeeping
 * around whole-document swaps. Large mode turns off highlighting, completion and folding and
 * brings them back when the document shrinks. Fold keys are saved to and loaded from
 * QueryFoldStateStore under a bound file path, and CleanUpForRemoval runs once, after which many
 * entry points return early.
 */
using MelsaVel;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Folding;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control;

public partial class EditorController : UserControl
{
    /// <summary>
    /// Completion service attached to the query editor while SQL intelligence is on and
    /// large-document mode is off, and detached otherwise.
    /// </summary>
    public readonly AutoCompletionService AutoCompletionSv = new();

    /// <summary>
    /// Backing value for EnableSqlIntelligence. It is kept even while completion is detached, so
    /// leaving large mode can reattach completion.
    /// </summary>
    private bool EnableSqlIntelligenceValue = true;

    /// <summary>
    /// Element generator created once by EnableLongLineSections and disposed during removal.
    /// </summary>
    private LongLineSectionGenerator? LongLineSections;
    private bool ClipboardCommandGuardsAttached;
    /// <summary>
    /// Source for the one background query-range scan in flight. Each new request swaps in its own
    /// source and cancels the one it replaced.
    /// </summary>
    private CancellationTokenSource? CurrentQueryRangeCancellation;
    /// <summary>
    /// Bumped by every new request and every cancel. A finished scan whose captured value no longer
    /// matches is discarded.
    /// </summary>
    private long CurrentQueryRangeGeneration;
    /// <summary>
    /// Bumped when a progress display begins or ends, so delayed shows and queued updates from an
    /// older operation do nothing.
    /// </summary>
    private long LargeProgressGeneration;
    /// <summary>
    /// Tick of the last forwarded progress report. 0 means none yet, so the first report always
    /// passes the throttle.
    /// </summary>
    private int LastLargeProgressTick;
    /// <summary>
    /// Maximum number of undo steps kept for each document installed here.
    /// </summary>
    private const int UndoStackSizeLimit = 1000;
    /// <summary>
    /// 64 MiB (67,108,864). It is the undo-stack memory cap in large mode and also the character
    /// cap for whole-line copy and multi-caret copy.
    /// </summary>
    private const long UndoStackMemorySizeLimit = 64 * 1024 * 1024;
    /// <summary>
    /// 4 MiB of characters (4,194,304). A document at or above this length always runs in large
    /// mode.
    /// </summary>
    private const int LargeDocumentCharacterThreshold = 4 * 1024 * 1024;
    /// <summary>
    /// Placeholder margin shown in large mode when folding is requested but no folding controller
    /// exists.
    /// </summary>
    private FrameworkElement? LargeDocumentFoldingGutter;
    /// <summary>
    /// Collapsed range keys waiting for a folding controller to exist; RestorePendingSqlFoldState
    /// consumes them.
    /// </summary>
    private List<string>? PendingSqlFoldState;
    /// <summary>
    /// Last fold state read back from the store for SqlFoldStatePath. Reconciliation passes it to
    /// TryUpdate as the expected value.
    /// </summary>
    private QueryFoldState? PersistedSqlFoldState;
    private string? SqlFoldStatePath;
    /// <summary>
    /// Set while the document or fold state is being reset or restored, so folding events in that
    /// window do not write to the store.
    /// </summary>
    private bool SuppressSqlFoldStatePersistence;
    /// <summary>
    /// True when the folds on screen differ from what was last written. It is cleared only after a
    /// successful store update.
    /// </summary>
    private bool SqlFoldStateDirty;
    /// <summary>
    /// 0 while the control is live and 1 once CleanUpForRemoval has started. It is set with
    /// Interlocked.Exchange so cleanup runs once.
    /// </summary>
    private int RemovalCleanupState;
    private bool IsLargeDocumentMode;
    /// <summary>
    /// Document whose Changing and Changed events are currently subscribed.
    /// </summary>
    private TextDocument? ObservedDocument;
    /// <summary>
    /// Highlighting saved on entering large mode and put back on leaving it.
    /// </summary>
    private IHighlightingDefinition? HighlightingBeforeLargeDocument;
    /// <summary>
    /// This field and the next two mirror the last values sent to LargeDocumentMemoryReclaimer for
    /// this control, so updates can skip the call when nothing changed.
    /// </summary>
    private bool IsMemoryIntensiveDocumentRegistered;
    private bool RegisteredDocumentAllowsLowMemoryDecommit;
    private long RegisteredDocumentEstimatedBytes;
    /// <summary>
    /// Set during the swap in ReplaceDocument, so the DocumentChanged path does not update
    /// registration before the swap's own transition call does.
    /// </summary>
    private bool SuppressMemoryIntensiveDocumentRegistration;
    /// <summary>
    /// Event args captured in Changing. Changed compares them by reference to be sure it is
    /// handling the same edit.
    /// </summary>
    private DocumentChangeEventArgs? PendingMemoryDocumentChange;
    /// <summary>
    /// Lines removed by the pending edit, never below 1. It is reset to 1 after each Changed.
    /// </summary>
    private int PendingReleasedDocumentLines = 1;

    /// <summary>
    /// Raised after IsLargeDocumentMode flips. All subscribers are dropped during removal.
    /// </summary>
    public event EventHandler? LargeDocumentModeChanged;

    /// <summary>
    /// Runs at most once per control. Inserting at index 0 places the generator ahead of every
    /// element generator already on the text view.
    /// </summary>
    internal void EnableLongLineSections()
    {
        if (LongLineSections is not null) return;
        LongLineSections = new LongLineSectionGenerator(QueryEditor.TextArea);
        QueryEditor.TextArea.TextView.ElementGenerators.Insert(0, LongLineSections);
    }

    /// <summary>
    /// Subscribes with handledEventsToo, so the gate still sees commands that another handler
    /// already marked handled. The flag stops a second subscription.
    /// </summary>
    private void AttachClipboardCommandGuards()
    {
        if (ClipboardCommandGuardsAttached)
        {
            return;
        }

        AddHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler(EditorPreviewExecuted), handledEventsToo: true);
        ClipboardCommandGuardsAttached = true;
    }

    private void DetachClipboardCommandGuards()
    {
        if (!ClipboardCommandGuardsAttached)
        {
            return;
        }

        // A new delegate over the same method and target compares equal to the one added, so this
        // removes the earlier subscription.
        RemoveHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler(EditorPreviewExecuted));
        ClipboardCommandGuardsAttached = false;
    }

    /// <summary>
    /// Central command gate for editor-originated clipboard and selection commands.
    /// </summary>
    private void EditorPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // Nothing is intercepted after removal starts, or for commands raised outside the editor.
        if (RemovalCleanupState != 0 || !IsQueryEditorCommand(e.OriginalSource)) return;

        // Copy and Cut go through only if the text they would place on the clipboard is within the
        // limit. Otherwise the event is marked handled, which stops the command, and a warning
        // toast appears.
        if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut)
        {
            if (!CanMaterializeCurrentClipboardSelection())
            {
                e.Handled = true;
                ShowClipboardOperationLimit();
            }
            return;
        }

        // Every other command is checked only for large-mode word selection.
        if (ShouldRejectLargeSelectionCommand(e.Command))
        {
            e.Handled = true;
            ShowClipboardOperationLimit();
        }
    }

    /// <summary>
    /// In large mode SelectWords is always refused, and SelectWord is refused only when a selection
    /// already exists. Outside large mode nothing is refused.
    /// </summary>
    private bool ShouldRejectLargeSelectionCommand(ICommand command)
    {
        if (!IsLargeDocumentMode) return false;
        if (command == ICSharpCode.AvalonEdit.AvalonEditCommands.SelectWords) return true;
        return command == ICSharpCode.AvalonEdit.AvalonEditCommands.SelectWord && !QueryEditor.TextArea.Selection.IsEmpty;
    }

    /// <summary>
    /// True when the command came from the editor itself, its text area, or any visual descendant
    /// of the editor.
    /// </summary>
    private bool IsQueryEditorCommand(object originalSource) =>
        originalSource is DependencyObject source &&
        (ReferenceEquals(source, QueryEditor) || ReferenceEquals(source, QueryEditor.TextArea) || QueryEditor.IsAncestorOf(source));

    /// <summary>
    /// With a selection, EditingCommandHandler decides over the selection's surrounding segment.
    /// With an empty selection and CutCopyWholeLine off, nothing is copied, so the command passes.
    /// Otherwise the caret line's total length, delimiter included, must not exceed the 64 MiB
    /// constant.
    /// </summary>
    private bool CanMaterializeCurrentClipboardSelection()
    {
        Selection selection = QueryEditor.TextArea.Selection;
        if (!selection.IsEmpty)
        {
            return EditingCommandHandler.CanMaterializeClipboardText(selection.SurroundingSegment);
        }

        if (!QueryEditor.TextArea.Options.CutCopyWholeLine) return true;
        return QueryEditor.Document.GetLineByOffset(QueryEditor.CaretOffset).TotalLength <= UndoStackMemorySizeLimit;
    }

    /// <summary>
    /// Copies the selection as usual. With no selection, copies the line under each caret, joined
    /// with "\n".
    /// </summary>
    internal void CopySelectionOrCurrentLine()
    {
        if (!QueryEditor.TextArea.Selection.IsEmpty)
        {
            QueryEditor.Copy();
            return;
        }

        List<DocumentLine> lines = new();
        long estimatedBytes = 0;
        // Line lengths are summed first, counting one separator between lines, so oversized output
        // is refused before any text is built. Example: carets on lines of 10 and 20 characters
        // give 10 + 1 + 20 = 31.
        foreach (Caret caret in QueryEditor.TextArea.Carets)
        {
            DocumentLine line = QueryEditor.Document.GetLineByNumber(caret.Line);
            if (lines.Count > 0) estimatedBytes++;
            estimatedBytes += line.Length;
            if (estimatedBytes > UndoStackMemorySizeLimit)
            {
                ShowClipboardOperationLimit();
                return;
            }
            lines.Add(line);
        }

        // Line text is read only once the whole estimate fits.
        List<string> lineTexts = new(lines.Count);
        foreach (DocumentLine line in lines)
        {
            lineTexts.Add(QueryEditor.Document.GetText(line));
        }

        // Lines are joined with "\n" whatever line endings the document itself uses.
        SystemService.TrySaveToClipboard(string.Join("\n", lineTexts));
    }

    /// <summary>
    /// Shows the localized large-file warning toast used by every refused clipboard or selection
    /// operation.
    /// </summary>
    private static void ShowClipboardOperationLimit()
    {
        ToastInAppService.Shared.ShowToast(Localizer.Localized("Large_file"), Localizer.Localized("File_too_large_for_operation"), NotificationState.Warning, null);
    }

    /// <summary>
    /// Finds the query range around the caret. A small document, a non-empty selection or Mongo
    /// shell mode uses the editor's synchronous lookup. A large document is scanned on a worker
    /// thread, and the method returns null if the result went stale or the scan was cancelled.
    /// </summary>
    internal async Task<TPEditorRange?> GetCurrentQueryRangeAsync(Models.SQLDriver? driver)
    {
        if (!IsLargeDocumentMode || QueryEditor.SelectionLength > 0 || QueryEditor.IsMongoShellMode) return QueryEditor.GetCurrentQueryRange();

        TextDocument document = QueryEditor.Document;
        // The snapshot, version and caret are captured on the UI thread, so the worker reads fixed
        // text and the result can be checked against later edits.
        ITextSource snapshot = document.CreateSnapshot();
        ITextSourceVersion expectedVersion = document.Version!;
        int selectionStart = QueryEditor.SelectionStart;
        long generation = Interlocked.Increment(ref CurrentQueryRangeGeneration);
        CancellationTokenSource cancellation = new();
        // Installing this request's source and cancelling whatever it replaced leaves only the
        // newest scan running.
        TryCancel(Interlocked.Exchange(ref CurrentQueryRangeCancellation, cancellation));

        // Private object registered as a temporary owner with LargeDocumentMemoryReclaimer for the
        // length of the scan. The finally block transitions it back to inactive.
        var memoryLease = new object();
        LargeDocumentMemoryReclaimer.SetLargeDocumentActive(memoryLease, true, allowsLowMemoryDecommit: false, estimatedBytes: 0);
        string status = Localizer.Localized("Preparing_document_dots");
        // The progress bar appears only if the scan is still running when the delay in
        // ShowLargeOperationProgressAfterDelayAsync ends.
        long progressGeneration = BeginLargeOperationProgress(status);
        try
        {
            // Progress callbacks run on the worker thread, and ReportLargeOperationProgress moves
            // them to the dispatcher.
            TPEditorRange? range = await Task.Run(() =>
                TextEditor.GetCurrentQueryRange(snapshot, selectionStart, driver, cancellation.Token, percent => ReportLargeOperationProgress(progressGeneration, status, percent)),
                cancellation.Token);

            // The result is dropped if any of these changed while the scan ran: a newer request or
            // cancel bumped the generation, removal began, the document was swapped or edited, the
            // caret moved, or a selection appeared.
            if (generation != Volatile.Read(ref CurrentQueryRangeGeneration) ||
                RemovalCleanupState != 0 ||
                !ReferenceEquals(QueryEditor.Document, document) ||
                !ReferenceEquals(document.Version, expectedVersion) ||
                QueryEditor.SelectionStart != selectionStart ||
                QueryEditor.SelectionLength != 0)
            {
                return null;
            }

            return range;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            EndLargeOperationProgress(progressGeneration);
            // Clears the field only if it still holds this request's source, so a newer request's
            // source stays in place.
            Interlocked.CompareExchange(ref CurrentQueryRangeCancellation, null, cancellation);
            // Locking on the source matches the lock in TryCancel, so Cancel and Dispose never run
            // at the same time on it.
            lock (cancellation)
            {
                cancellation.Dispose();
            }
            LargeDocumentMemoryReclaimer.TransitionLargeDocument(memoryLease, false, 0, 1, null, false, 0);
        }
    }

    /// <summary>
    /// Bumping the generation makes even a scan that already finished return null. The source is
    /// taken out of the field and cancelled.
    /// </summary>
    private void CancelPendingCurrentQueryRange()
    {
        Interlocked.Increment(ref CurrentQueryRangeGeneration);
        TryCancel(Interlocked.Exchange(ref CurrentQueryRangeCancellation, null));
    }

    /// <summary>
    /// Starts a progress generation and returns it; the caller must pass it to
    /// EndLargeOperationProgress. Resetting the tick lets the first report through the throttle.
    /// </summary>
    private long BeginLargeOperationProgress(string status)
    {
        long generation = Interlocked.Increment(ref LargeProgressGeneration);
        Interlocked.Exchange(ref LastLargeProgressTick, 0);
        _ = ShowLargeOperationProgressAfterDelayAsync(generation, status);
        return generation;
    }

    private async Task ShowLargeOperationProgressAfterDelayAsync(long generation, string status)
    {
        // Avoid a flash on sub-200 ms completions; the generation check covers completion and cleanup.
        await Task.Delay(200);
        if (generation != Volatile.Read(ref LargeProgressGeneration) || RemovalCleanupState != 0) return;
        // The bar starts at 0 until the first report arrives.
        LargeOperationStatus.Text = status;
        LargeOperationProgress.Value = 0;
        LargeOperationProgressContainer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Called from the worker thread. Reports below 100 % are dropped when less than 100 ms has
    /// passed since the last forwarded one, while 100 % always passes. Example: after a report
    /// forwarded at tick 1000, one at 1050 is dropped and one at 1120 goes through.
    /// </summary>
    private void ReportLargeOperationProgress(long generation, string status, int percent)
    {
        int now = Environment.TickCount;
        int lastReported = Volatile.Read(ref LastLargeProgressTick);
        if (percent < 100 && lastReported != 0 && now - lastReported < 100) return;
        Interlocked.Exchange(ref LastLargeProgressTick, now);

        // The UI is updated on the dispatcher, where the generation is checked again because the
        // operation may have ended in between.
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != Volatile.Read(ref LargeProgressGeneration) || RemovalCleanupState != 0) return;
            LargeOperationStatus.Text = status;
            // The value is clamped to 0–100 before it is shown.
            LargeOperationProgress.Value = Math.Max(0, Math.Min(100, percent));
        });
    }

    /// <summary>
    /// Generation 0, or one that is no longer current, is ignored. Bumping the generation voids any
    /// pending delayed show and queued updates before the container is hidden.
    /// </summary>
    private void EndLargeOperationProgress(long generation)
    {
        if (generation == 0 || generation != Volatile.Read(ref LargeProgressGeneration)) return;
        Interlocked.Increment(ref LargeProgressGeneration);
        LargeOperationProgressContainer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Handler for the progress area's cancel action; it cancels the pending query-range scan.
    /// </summary>
    private void CancelLargeOperation(object sender, RoutedEventArgs e) => CancelPendingCurrentQueryRange();

    /// <summary>
    /// Cancels under the same lock that guards Dispose. A source that is already disposed is
    /// ignored.
    /// </summary>
    private static void TryCancel(CancellationTokenSource? cancellation)
    {
        if (cancellation is null) return;
        lock (cancellation)
        {
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Folding controller, null when folding is disabled, in large mode or after removal.
    /// </summary>
    public SqlFoldingController? SqlFolding { get; private set; }

    /// <summary>
    /// When set, large documents use the text view's height map. It also makes every document
    /// eligible for memory accounting and is the only condition for allowing low-memory decommit.
    /// </summary>
    internal bool EnableLargeDocumentHeightMap { get; set; }

    public bool IsLargeDocumentModeActive => IsLargeDocumentMode;

    public bool EnableSqlIntelligence
    {
        get => EnableSqlIntelligenceValue;
        // The value is stored even during removal, but the completion service is only touched
        // while the control is live, and it is attached only outside large mode.
        set
        {
            if (EnableSqlIntelligenceValue == value) return;
            EnableSqlIntelligenceValue = value;
            if (RemovalCleanupState != 0) return;
            if (value && !IsLargeDocumentMode)
            {
                AutoCompletionSv.SetTextEditor(QueryEditor);
            }
            else
            {
                AutoCompletionSv.DetachTextEditor();
            }
        }
    }

    /// <summary>
    /// Defaults to false. Changes reach SetSqlFoldingEnabled through EnableSqlFoldingChanged.
    /// </summary>
    public static readonly DependencyProperty EnableSqlFoldingProperty = DependencyProperty.Register(
        nameof(EnableSqlFolding), typeof(bool), typeof(EditorController),
        new PropertyMetadata(false, EnableSqlFoldingChanged));

    public bool EnableSqlFolding
    {
        get => (bool)GetValue(EnableSqlFoldingProperty);
        set => SetValue(EnableSqlFoldingProperty, value);
    }

    private static void EnableSqlFoldingChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is EditorController controller)
        {
            controller.SetSqlFoldingEnabled(e.NewValue is true);
        }
    }

    /// <summary>
    /// Creates the controller only when folding is wanted, large mode is off, none exists yet and
    /// removal has not begun. Pending fold keys are then applied.
    /// </summary>
    private void SetSqlFoldingEnabled(bool enabled)
    {
        if (enabled && !IsLargeDocumentMode && SqlFolding == null && RemovalCleanupState == 0)
        {
            SqlFolding = new SqlFoldingController(QueryEditor);
            SqlFolding.FoldStateChanged += SqlFoldingStateChanged;
            SqlFolding.FoldStateDirty += SqlFoldingStateDirty;
            SqlFolding.FoldStateReconciled += SqlFoldingStateReconciled;
            RestorePendingSqlFoldState();
        }
        else if (!enabled && SqlFolding != null)
        {
            // Keys are read before CaptureSqlFoldState and kept as pending, so re-enabling later,
            // for example on leaving large mode, restores the same folds.
            IReadOnlyCollection<string> state = SqlFolding.GetCollapsedRangeKeys();
            CaptureSqlFoldState();
            PendingSqlFoldState = state.ToList();
            // Handlers are removed before Dispose so no event from the disposed controller reaches
            // this control.
            SqlFolding.FoldStateChanged -= SqlFoldingStateChanged;
            SqlFolding.FoldStateDirty -= SqlFoldingStateDirty;
            SqlFolding.FoldStateReconciled -= SqlFoldingStateReconciled;
            SqlFolding.Dispose();
            SqlFolding = null;
        }

        // Runs on every call so the placeholder gutter follows the new controller state.
        UpdateSqlFoldingGutter();
    }

    /// <summary>
    /// Large documents cannot use the full folding margin; show a placeholder gutter instead.
    /// </summary>
    private void UpdateSqlFoldingGutter()
    {
        // The placeholder is wanted only for a live control in large mode with folding requested
        // and no controller.
        bool shouldShow = RemovalCleanupState == 0 &&
                          IsLargeDocumentMode &&
                          EnableSqlFolding &&
                          SqlFolding == null;
        if (shouldShow && LargeDocumentFoldingGutter == null)
        {
            LargeDocumentFoldingGutter = FoldingMargin.CreateSqlGutterPlaceholder();
            QueryEditor.TextArea.LeftMargins.Add(LargeDocumentFoldingGutter);
        }
        else if (!shouldShow && LargeDocumentFoldingGutter != null)
        {
            QueryEditor.TextArea.LeftMargins.Remove(LargeDocumentFoldingGutter);
            LargeDocumentFoldingGutter = null;
        }
    }

    /// <summary>
    /// Tears the editor down for removal; the Interlocked.Exchange makes any second call return at
    /// once.
    /// </summary>
    internal void CleanUpForRemoval()
    {
        if (Interlocked.Exchange(ref RemovalCleanupState, 1) != 0) return;

        // Sizes are taken before the document is replaced, so the finally block can report what
        // was released.
        TextDocument removedDocument = QueryEditor.Document;
        int removedCharacters = removedDocument.TextLength;
        int removedLines = removedDocument.LineCount;
        try
        {
            DetachClipboardCommandGuards();
            LongLineSections?.Dispose();
            LongLineSections = null;
            ReleaseFocusForRemoval();
            QueryEditor.TextArea.ReleaseLifetimeResourcesForRemoval();
            CancelPendingCurrentQueryRange();
            AutoCompletionSv.CleanUp();
            QueryEditor.DocumentChanged -= QueryEditorDocumentChanged;
            StopObservingDocument();
            // Must run while SqlFolding still exists, because capture reads the controller's
            // collapsed keys.
            CaptureSqlFoldState();
            PendingSqlFoldState = null;
            PersistedSqlFoldState = null;
            if (SqlFolding != null)
            {
                SqlFolding.FoldStateChanged -= SqlFoldingStateChanged;
                SqlFolding.FoldStateDirty -= SqlFoldingStateDirty;
                SqlFolding.FoldStateReconciled -= SqlFoldingStateReconciled;
            }
            SqlFolding?.Dispose();
            SqlFolding = null;
            UpdateSqlFoldingGutter();
            TiltWheelHorizontalScroller.SetEnableTiltWheelScroll(QueryEditor, false);
            ScrollViewerHelper.SetShiftWheelScrollsHorizontally(QueryEditor, false);
            // The removed document's undo history is cleared before an empty document with the
            // usual undo limit replaces it.
            removedDocument.UndoStack.ClearAll();
            QueryEditor.DatabaseSv = null;
            QueryEditor.TextArea.TextView.UseLargeDocumentHeightMap = false;
            QueryEditor.Document = new TextDocument();
            QueryEditor.Document.UndoStack.SizeLimit = UndoStackSizeLimit;
            LargeDocumentModeChanged = null;
            DataContext = null;
        }
        finally
        {
            // Runs even if a step above threw. It registers whatever document is now installed,
            // and it reports the removed document's size and lifetime sentinel only when that
            // document was actually replaced; otherwise it passes 0, 1 and null.
            TextDocument replacement = QueryEditor.Document;
            bool replacementDiffers = !ReferenceEquals(replacement, removedDocument);
            long replacementBytes = GetActiveDocumentAccountingBytes(replacement.TextLength, replacement.LineCount);
            bool replacementActive = replacementBytes > 0;
            bool replacementAllowsLowMemoryDecommit = replacementActive && CanActiveDocumentAllowLowMemoryDecommit(replacement.TextLength, replacement.LineCount);
            IsMemoryIntensiveDocumentRegistered = replacementActive;
            RegisteredDocumentAllowsLowMemoryDecommit = replacementAllowsLowMemoryDecommit;
            RegisteredDocumentEstimatedBytes = replacementBytes;
            LargeDocumentMemoryReclaimer.TransitionLargeDocument(this, replacementActive, replacementDiffers ? removedCharacters : 0, replacementDiffers ? removedLines : 1, replacementDiffers ? removedDocument.LifetimeSentinel : null, replacementAllowsLowMemoryDecommit, replacementBytes);
        }
    }

    /// <summary>
    /// Clears focus only if the editor, or something inside it, holds logical focus in its focus
    /// scope or keyboard focus.
    /// </summary>
    private void ReleaseFocusForRemoval()
    {
        try
        {
            DependencyObject scope = FocusManager.GetFocusScope(QueryEditor);
            IInputElement? focusedInScope = FocusManager.GetFocusedElement(scope);
            IInputElement? focused = Keyboard.FocusedElement;

            bool scopeOwnsEditor = ReferenceEquals(focusedInScope, QueryEditor);
            if (!scopeOwnsEditor && focusedInScope is DependencyObject focusedInScopeElement)
            {
                // IsAncestorOf can throw InvalidOperationException for some focused elements; the
                // check then stays false.
                try { scopeOwnsEditor = QueryEditor.IsAncestorOf(focusedInScopeElement); }
                catch (InvalidOperationException) { }
            }

            bool keyboardOwnsEditor = ReferenceEquals(focused, QueryEditor);
            if (!keyboardOwnsEditor && focused is DependencyObject focusedElement)
            {
                try { keyboardOwnsEditor = QueryEditor.IsAncestorOf(focusedElement); }
                catch (InvalidOperationException) { }
            }
            bool editorOwnsKeyboard = keyboardOwnsEditor || QueryEditor.IsKeyboardFocusWithin;
            if (scopeOwnsEditor || editorOwnsKeyboard) Keyboard.ClearFocus();
            // Logical focus in the scope is cleared only while it still points at the element
            // found earlier, so focus that ClearFocus moved elsewhere is left alone.
            if (scopeOwnsEditor &&
                ReferenceEquals(FocusManager.GetFocusedElement(scope), focusedInScope))
            {
                FocusManager.SetFocusedElement(scope, null);
            }
        }
        catch (InvalidOperationException)
        {
            // A removed editor pane may no longer have an associated focus scope.
        }
    }

    /// <summary>
    /// Reapplies editor settings, recomputes fold ranges and reapplies word wrap; the app setting
    /// stores the inverted flag.
    /// </summary>
    public void UpdateConfigs()
    {
        QueryEditor.UpdateConfigs();
        SqlFolding?.RecomputeRanges();
        SetEditorWordWrap(!AppDelegate.AppSetting.DisableWrapLinesToEditorWidth);
    }

    public void SetEditorWordWrap(bool value) => ApplyEditorWordWrap(QueryEditor, value);

    /// <summary>
    /// Static so the same wrap rules work on any TextEditor. With wrap on there is nothing to
    /// scroll sideways, so the bar is hidden and tilt-wheel and Shift+wheel horizontal scrolling
    /// are switched off. With wrap off, all three come back.
    /// </summary>
    internal static void ApplyEditorWordWrap(TextEditor editor, bool value)
    {
        editor.WordWrap = value;

        if (value)
        {
            editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            TiltWheelHorizontalScroller.SetEnableTiltWheelScroll(editor, false);
            ScrollViewerHelper.SetShiftWheelScrollsHorizontally(editor, false);
        }
        else
        {
            editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            TiltWheelHorizontalScroller.SetEnableTiltWheelScroll(editor, true);
            ScrollViewerHelper.SetShiftWheelScrollsHorizontally(editor, true);
        }
    }

    /// <summary>Whether the editor refuses edits; the query editor holds the flag.</summary>
    public bool IsReadOnly
    {
        get => QueryEditor.IsReadOnly;
        set => QueryEditor.IsReadOnly = value;
    }

    /// <summary>
    /// Order matters here. DocumentChanged is subscribed before ObserveCurrentDocument, so both the
    /// initial document and every later swap get their Changing/Changed handlers and a large-mode
    /// check.
    /// </summary>
    public EditorController()
    {
        InitializeComponent();
        AttachClipboardCommandGuards();
        SetEditorWordWrap(!AppDelegate.AppSetting.DisableWrapLinesToEditorWidth);
        QueryEditor.Document.UndoStack.SizeLimit = UndoStackSizeLimit;
        QueryEditor.DocumentChanged += QueryEditorDocumentChanged;
        ObserveCurrentDocument();
        AutoCompletionSv.SetTextEditor(QueryEditor);
        UpdateConfigs();
        ReloadTheme();
    }
    
    public void ShowFindAndReplace()
    {
        // An Auto height shows the find row, and a zero height hides it.
        FindReplaceSection.Height = new GridLength(0, GridUnitType.Auto);
        FocusOn(FindField);
    }

    /// <summary>
    /// Collapses the find row and returns keyboard focus to the editor.
    /// </summary>
    public void HideFindAndReplace()
    {
        FindReplaceSection.Height = new GridLength(0);
        Keyboard.Focus(QueryEditor);
    }

    /// <summary>
    /// Replaces the whole text. Large text is loaded into a fresh TextDocument that ReplaceDocument
    /// swaps in. Small text is assigned through Text, which edits the existing document and so runs
    /// the Changing/Changed handlers.
    /// </summary>
    public void SetText(string text)
    {
        text ??= string.Empty;

        // This holds the current document's character count; it is the first argument to
        // ShouldUseLargeDocumentMode.
        int initialCharacters = QueryEditor.Document.TextLength;
        // Example: 5,000,000 characters is at least 4,194,304, so the new text alone forces large
        // mode. Otherwise the current document's size decides at this point.
        bool largeByCharacterCount = text.Length >= LargeDocumentCharacterThreshold;
        bool isLargeDocument = largeByCharacterCount || ShouldUseLargeDocumentMode(initialCharacters, QueryEditor.Document.LineCount);
        TextDocument? replacementDocument = null;
        object? replacementSentinel = null;
        // The line count is estimated as length + 1, the most lines that many characters can form.
        // If that counts as memory intensive, memory is registered before the text is copied into
        // a new document.
        bool countedLargeDocument = isLargeDocument && LargeDocumentMemoryReclaimer.IsMemoryIntensiveDocument(text.Length, (long)text.Length + 1);
        if (countedLargeDocument)
        {
            replacementSentinel = new object();
            PrepareForMemoryIntensiveDocument(text.Length, (long)text.Length + 1);
        }
        // Switching modes before the swap drops highlighting, completion and folding before the
        // large text arrives.
        if (largeByCharacterCount) SetLargeDocumentMode(true);
        try
        {
            AutoCompletionSv.CloseCompletionIfNeeded();
            // Folding resets during the swap must not overwrite stored fold state.
            SuppressSqlFoldStatePersistence = true;
            try
            {
                PendingSqlFoldState = null;
                SqlFolding?.ResetState();
                if (isLargeDocument)
                {
                    replacementDocument = new TextDocument(text, CancellationToken.None, replacementSentinel ?? new object());
                    replacementDocument.UndoStack.SizeLimit = UndoStackSizeLimit;
                    ReplaceDocument(replacementDocument);
                    QueryEditor.CaretOffset = 0;
                }
                else
                {
                    QueryEditor.Text = text;
                }
            }
            finally
            {
                SuppressSqlFoldStatePersistence = false;
            }
        }
        finally
        {
            // Reached when memory was registered ahead of time but the new document did not end up
            // installed, for example because building it or swapping it threw.
            if (countedLargeDocument && (replacementDocument is null || !ReferenceEquals(QueryEditor.Document, replacementDocument)))
            {
                // The replacement was not installed; rebaseline the registration to the installed document.
                TextDocument installed = QueryEditor.Document;
                long bytes = GetActiveDocumentAccountingBytes(installed.TextLength, installed.LineCount);
                bool active = bytes > 0;
                bool allowsDecommit = active && CanActiveDocumentAllowLowMemoryDecommit(installed.TextLength, installed.LineCount);
                IsMemoryIntensiveDocumentRegistered = active;
                RegisteredDocumentAllowsLowMemoryDecommit = allowsDecommit;
                RegisteredDocumentEstimatedBytes = bytes;
                // The length + 1 line estimate is capped at int.MaxValue so it cannot overflow.
                LargeDocumentMemoryReclaimer.TransitionLargeDocument(this, active, replacementDocument?.TextLength ?? text.Length, replacementDocument?.LineCount ?? (text.Length == int.MaxValue ? int.MaxValue : text.Length + 1), replacementDocument != null ? replacementDocument.LifetimeSentinel : replacementSentinel, allowsDecommit, bytes);
            }
        }
        // The final mode comes from the installed document, which can also turn large mode off.
        SetLargeDocumentMode(
            ShouldUseLargeDocumentMode(QueryEditor.Document.TextLength, QueryEditor.Document.LineCount));
    }

    public IReadOnlyCollection<string> GetSqlFoldState()
    {
        // Empty when no folding controller exists.
        return SqlFolding?.GetCollapsedRangeKeys() ?? Array.Empty<string>();
    }

    public bool HasSqlFoldStatePath => !string.IsNullOrWhiteSpace(SqlFoldStatePath);

    /// <summary>
    /// Binds fold persistence to a file path and applies its saved folds. Preferred keys, when
    /// given, are normalized and written first, then read back, so the cached snapshot equals what
    /// the store holds.
    /// </summary>
    public void BindSqlFoldState(string filePath, IEnumerable<string>? preferredState = null)
    {
        if (string.IsNullOrWhiteSpace(filePath) || RemovalCleanupState != 0) return;

        SqlFoldStatePath = filePath;
        PersistedSqlFoldState = null;
        IReadOnlyCollection<string> state;
        if (preferredState != null)
        {
            state = NormalizeSqlFoldState(preferredState);
            QueryFoldStateStore.Shared.Update(filePath, state);
            if (QueryFoldStateStore.Shared.TryGet(filePath, out QueryFoldState? persisted))
            {
                PersistedSqlFoldState = persisted;
                state = GetSqlFoldKeys(persisted!);
            }
        }
        else if (QueryFoldStateStore.Shared.TryGet(filePath, out QueryFoldState? persisted))
        {
            PersistedSqlFoldState = persisted;
            state = GetSqlFoldKeys(persisted!);
        }
        else
        {
            PersistedSqlFoldState = null;
            state = Array.Empty<string>();
        }
        // Just-loaded state counts as saved, so the dirty flag is cleared.
        RestoreSqlFoldState(state);
        SqlFoldStateDirty = false;
    }

    /// <summary>
    /// For the same path, compared case-insensitively, only pending changes are written. For a new
    /// path, the current folds are marked dirty so they get written under that path.
    /// </summary>
    public void RebindSqlFoldState(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || RemovalCleanupState != 0) return;
        if (string.Equals(SqlFoldStatePath, filePath, StringComparison.OrdinalIgnoreCase))
        {
            CaptureSqlFoldState();
            return;
        }

        SqlFoldStatePath = filePath;
        SqlFoldStateDirty = true;
        CaptureSqlFoldState();
    }

    /// <summary>
    /// With a controller, the keys are applied at once under suppression. Without one, they are
    /// kept as pending and folding is enabled if requested, which consumes them. If folding cannot
    /// start, as in large mode, they wait.
    /// </summary>
    private void RestoreSqlFoldState(IEnumerable<string> foldedRanges)
    {
        if (RemovalCleanupState != 0) return;
        if (SqlFolding != null)
        {
            SuppressSqlFoldStatePersistence = true;
            try
            {
                SqlFolding.RestoreState(foldedRanges);
            }
            finally
            {
                SuppressSqlFoldStatePersistence = false;
            }
            return;
        }

        PendingSqlFoldState = new List<string>(foldedRanges);
        if (EnableSqlFolding) SetSqlFoldingEnabled(true);
    }

    /// <summary>
    /// The pending list is taken out before restoring, so it is applied only once.
    /// </summary>
    private void RestorePendingSqlFoldState()
    {
        if (SqlFolding == null || PendingSqlFoldState == null || RemovalCleanupState != 0) return;
        List<string> state = PendingSqlFoldState;
        PendingSqlFoldState = null;

        SuppressSqlFoldStatePersistence = true;
        try
        {
            SqlFolding.RestoreState(state);
        }
        finally
        {
            SuppressSqlFoldStatePersistence = false;
        }
    }

    /// <summary>
    /// A fold change reported by the controller is written right away.
    /// </summary>
    private void SqlFoldingStateChanged(object? sender, EventArgs e)
    {
        SqlFoldStateDirty = true;
        CaptureSqlFoldState();
    }

    /// <summary>
    /// Marks a change without writing it; a later capture or reconcile writes it.
    /// </summary>
    private void SqlFoldingStateDirty(object? sender, EventArgs e)
    {
        SqlFoldStateDirty = true;
    }

    /// <summary>
    /// Runs after the controller reconciles its ranges. Pending dirty changes are written.
    /// Otherwise, if the current folds differ from the cached snapshot, the store is updated with
    /// that snapshot as the expected value, and the cache is refreshed only when TryUpdate
    /// succeeds. With no cached snapshot, nothing is written.
    /// </summary>
    private void SqlFoldingStateReconciled(object? sender, EventArgs e)
    {
        if (SuppressSqlFoldStatePersistence || string.IsNullOrWhiteSpace(SqlFoldStatePath) || SqlFolding is null) return;

        if (SqlFoldStateDirty)
        {
            CaptureSqlFoldState();
            return;
        }

        IReadOnlyCollection<string> state = SqlFolding.GetCollapsedRangeKeys();
        QueryFoldState? persisted = PersistedSqlFoldState;
        if (persisted == null) return;
        IReadOnlyCollection<string> expected = GetSqlFoldKeys(persisted);
        if (HaveSameSqlFoldState(state, expected)) return;

        if (QueryFoldStateStore.Shared.TryUpdate(SqlFoldStatePath!, persisted, state))
        {
            QueryFoldStateStore.Shared.TryGet(SqlFoldStatePath!, out PersistedSqlFoldState);
        }
    }

    /// <summary>
    /// Writes only when dirty, not suppressed, bound to a path and a controller exists. If Update
    /// returns false the dirty flag stays set, so the next capture tries again.
    /// </summary>
    private void CaptureSqlFoldState()
    {
        if (!SqlFoldStateDirty || SuppressSqlFoldStatePersistence || string.IsNullOrWhiteSpace(SqlFoldStatePath) || SqlFolding == null) return;
        IReadOnlyCollection<string> state = SqlFolding.GetCollapsedRangeKeys();
        if (QueryFoldStateStore.Shared.Update(SqlFoldStatePath!, state))
        {
            QueryFoldStateStore.Shared.TryGet(SqlFoldStatePath!, out PersistedSqlFoldState);
            SqlFoldStateDirty = false;
        }
    }

    private static IReadOnlyCollection<string> GetSqlFoldKeys(QueryFoldState state)
    {
        // Only entries whose value is true count as collapsed.
        return NormalizeSqlFoldState(state.Folds.Where(item => item.Value).Select(item => item.Key));
    }

    private static IReadOnlyCollection<string> NormalizeSqlFoldState(IEnumerable<string> state)
    {
        // Drops blank keys and ordinal duplicates. Example: ["a", " ", "a", "b"] gives ["a", "b"].
        return state.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal).ToArray();
    }

    private static bool HaveSameSqlFoldState(IReadOnlyCollection<string> left, IReadOnlyCollection<string> right)
    {
        // Order-insensitive comparison of ordinal keys: equal counts plus set equality.
        return left.Count == right.Count && left.ToHashSet(StringComparer.Ordinal).SetEquals(right);
    }

    public void ReloadTheme()
    {
        // Large mode applies only the chrome theme, since syntax highlighting is off there.
        if (IsLargeDocumentMode)
        {
            QueryEditor.ApplyEditorChromeTheme();
        }
        else
        {
            QueryEditor.LoadSQLTheme();
        }
        SqlFolding?.RefreshVisuals();
    }

    private void SetLargeDocumentMode(bool enabled)
    {
        // Enabling always turns on lifetime tracking and the 64 MiB undo memory cap for the
        // current document, even when already in large mode, because the document may be new.
        if (RemovalCleanupState != 0) return;
        if (enabled)
        {
            QueryEditor.Document.EnableLifetimeTracking();
            QueryEditor.Document.UndoStack.MemorySizeLimit = UndoStackMemorySizeLimit;
        }

        // When the mode is unchanged, only the height map is refreshed for the current document.
        if (IsLargeDocumentMode == enabled)
        {
            if (enabled && EnableLargeDocumentHeightMap) QueryEditor.TextArea.TextView.EnableLargeDocumentHeightMapForCurrentDocument();
            return;
        }

        IsLargeDocumentMode = enabled;
        QueryEditor.TextArea.EnableLargeDocumentClipboardSafety = enabled;
        // Entering large mode removes completion and folding, with folding keeping its keys as
        // pending. Highlighting is saved and cleared, and range and bracket marks are removed.
        if (enabled)
        {
            AutoCompletionSv.DetachTextEditor();
            SetSqlFoldingEnabled(false);
            if (EnableLargeDocumentHeightMap) QueryEditor.TextArea.TextView.EnableLargeDocumentHeightMapForCurrentDocument();
            HighlightingBeforeLargeDocument = QueryEditor.SyntaxHighlighting;
            QueryEditor.SyntaxHighlighting = null;
            QueryEditor.HighlightRange(null);
            QueryEditor.HighlightBracket(null);
        }
        else
        {
            // Leaving restores highlighting and the SQL theme; completion and folding come back
            // only if their settings ask for them. The undo memory cap is not lifted here but in
            // ObservedDocumentChanging, once the undo stack holds no recorded changes.
            QueryEditor.SyntaxHighlighting = HighlightingBeforeLargeDocument;
            HighlightingBeforeLargeDocument = null;
            QueryEditor.LoadSQLTheme();
            if (EnableSqlIntelligenceValue) AutoCompletionSv.SetTextEditor(QueryEditor);
            if (EnableSqlFolding) SetSqlFoldingEnabled(true);
        }
        LargeDocumentModeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Large when the document has 4,194,304 characters or more, or when the reclaimer reports its
    /// size as memory intensive.
    /// </summary>
    private static bool ShouldUseLargeDocumentMode(long documentCharacters,
                                                   long documentLines) =>
        documentCharacters >= LargeDocumentCharacterThreshold ||
        LargeDocumentMemoryReclaimer.IsMemoryIntensiveDocument(documentCharacters,
                                                               documentLines);

    /// <summary>
    /// Counts line breaks, not lines: a CR, an LF and a CRLF pair each count once. Example:
    /// "a\r\nb\nc\r" gives 3.
    /// </summary>
    private static long CountLineBreaks(ITextSource source)
    {
        int length = source.TextLength;
        if (length == 0) return 0;
        long lines = 0;
        bool previousWasCarriageReturn = false;

        if (length <= 4 * 1024)
        {
            // The common editing path must stay allocation-free.
            for (int offset = 0; offset < length; offset++)
            {
                // Short text is read one character at a time straight from the source.
                char ch = source.GetCharAt(offset);
                if (ch == '\r')
                {
                    lines++;
                    previousWasCarriageReturn = true;
                }
                else if (ch == '\n')
                {
                    if (!previousWasCarriageReturn) lines++;
                    previousWasCarriageReturn = false;
                }
                else
                {
                    previousWasCarriageReturn = false;
                }
            }
            return lines;
        }

        // Longer text is streamed in 16 K chunks. The CR flag carries across chunks, so a CRLF
        // split between two reads still counts once.
        char[] chars = new char[16 * 1024];
        using TextReader reader = source.CreateReader();
        int read;
        while ((read = reader.Read(chars, 0, chars.Length)) != 0)
        {
            for (int i = 0; i < read; i++)
            {
                char ch = chars[i];
                if (ch == '\r')
                {
                    lines++;
                    previousWasCarriageReturn = true;
                }
                else if (ch == '\n')
                {
                    if (!previousWasCarriageReturn) lines++;
                    previousWasCarriageReturn = false;
                }
                else
                {
                    previousWasCarriageReturn = false;
                }
            }
        }
        return lines;
    }

    /// <summary>
    /// Registers or unregisters this control with the reclaimer for a document of the given size.
    /// It is skipped during a swap or after removal. No call is made when the registration flag,
    /// decommit permission and byte estimate all match the last values sent; when unregistered,
    /// only the flag must match.
    /// </summary>
    private void UpdateMemoryIntensiveDocumentRegistration(long documentCharacters, long documentLines)
    {
        if (SuppressMemoryIntensiveDocumentRegistration || RemovalCleanupState != 0) return;
        long candidateBytes = GetActiveDocumentAccountingBytes(documentCharacters, documentLines);
        bool shouldRegister = candidateBytes > 0;
        bool candidateAllowsLowMemoryDecommit = shouldRegister &&
            CanActiveDocumentAllowLowMemoryDecommit(documentCharacters, documentLines);
        if (IsMemoryIntensiveDocumentRegistered == shouldRegister &&
            (!shouldRegister ||
             (RegisteredDocumentAllowsLowMemoryDecommit == candidateAllowsLowMemoryDecommit &&
              RegisteredDocumentEstimatedBytes == candidateBytes))) return;
        IsMemoryIntensiveDocumentRegistered = shouldRegister;
        RegisteredDocumentAllowsLowMemoryDecommit = candidateAllowsLowMemoryDecommit;
        RegisteredDocumentEstimatedBytes = candidateBytes;
        LargeDocumentMemoryReclaimer.SetLargeDocumentActive(this, shouldRegister,
            allowsLowMemoryDecommit: candidateAllowsLowMemoryDecommit,
            estimatedBytes: candidateBytes);
    }

    /// <summary>
    /// Only ever raises the registration ahead of incoming content and never unregisters. A later
    /// update or transition is what lowers it.
    /// </summary>
    private void PrepareForMemoryIntensiveDocument(long documentCharacters,
                                                   long documentLines)
    {
        if (RemovalCleanupState != 0) return;
        long candidateBytes = GetActiveDocumentAccountingBytes(documentCharacters, documentLines);
        if (candidateBytes <= 0) return;
        bool candidateAllowsLowMemoryDecommit = CanActiveDocumentAllowLowMemoryDecommit(documentCharacters, documentLines);
        if (IsMemoryIntensiveDocumentRegistered &&
            RegisteredDocumentAllowsLowMemoryDecommit == candidateAllowsLowMemoryDecommit &&
            RegisteredDocumentEstimatedBytes == candidateBytes) return;
        IsMemoryIntensiveDocumentRegistered = true;
        RegisteredDocumentAllowsLowMemoryDecommit = candidateAllowsLowMemoryDecommit;
        RegisteredDocumentEstimatedBytes = candidateBytes;
        LargeDocumentMemoryReclaimer.SetLargeDocumentActive(this, true,
            allowsLowMemoryDecommit: candidateAllowsLowMemoryDecommit,
            estimatedBytes: candidateBytes);
    }

    /// <summary>
    /// Depends only on EnableLargeDocumentHeightMap; the size arguments are unused.
    /// </summary>
    private bool CanActiveDocumentAllowLowMemoryDecommit(long documentCharacters,
                                                        long documentLines) =>
        EnableLargeDocumentHeightMap;

    /// <summary>
    /// 0 means the document is not registered. Otherwise it is the reclaimer's byte estimate, used
    /// when height maps are enabled or the size counts as memory intensive.
    /// </summary>
    private long GetActiveDocumentAccountingBytes(long documentCharacters, long documentLines) =>
        EnableLargeDocumentHeightMap ||
        LargeDocumentMemoryReclaimer.IsMemoryIntensiveDocument(
            documentCharacters,
            documentLines)
            ? LargeDocumentMemoryReclaimer.GetActiveDocumentAccountingBytes(
                documentCharacters,
                documentLines)
            : 0;

    /// <summary>
    /// Re-syncs registration with the installed document; SetDocument calls it after its swap.
    /// </summary>
    internal void ReconcileMemoryIntensiveDocumentRegistration()
    {
        if (RemovalCleanupState == 0)
        {
            UpdateMemoryIntensiveDocumentRegistration(
                QueryEditor.Document.TextLength,
                QueryEditor.Document.LineCount);
        }
    }

    /// <summary>
    /// Swaps in another document. If it is the same document, only its mode and registration are
    /// re-evaluated.
    /// </summary>
    private void ReplaceDocument(TextDocument replacementDocument, bool preserveUndoHistory = false)
    {
        TextDocument oldDocument = QueryEditor.Document;
        if (ReferenceEquals(oldDocument, replacementDocument))
        {
            if (ShouldUseLargeDocumentMode(replacementDocument.TextLength, replacementDocument.LineCount))
                SetLargeDocumentMode(true);
            UpdateMemoryIntensiveDocumentRegistration(
                replacementDocument.TextLength,
                replacementDocument.LineCount);
            return;
        }

        // Memory for the incoming document is registered before the swap.
        PrepareForMemoryIntensiveDocument(replacementDocument.TextLength, replacementDocument.LineCount);
        try
        {
            // Either hands the old undo history to the new document or clears it.
            if (preserveUndoHistory)
            {
                replacementDocument.UndoStack = oldDocument.UndoStack;
            }
            else
            {
                oldDocument.UndoStack.ClearAll();
            }
            if (ShouldUseLargeDocumentMode(replacementDocument.TextLength, replacementDocument.LineCount))
                replacementDocument.UndoStack.MemorySizeLimit = UndoStackMemorySizeLimit;
            // Setting Document raises DocumentChanged, which re-observes and would otherwise
            // update registration; suppression leaves that to the finally block. Folding is
            // disabled across the swap and restored afterwards.
            SuppressMemoryIntensiveDocumentRegistration = true;
            try
            {
                SetSqlFoldingEnabled(false);
                // The height-map choice must be in place before the new document is assigned.
                QueryEditor.TextArea.TextView.UseLargeDocumentHeightMap = EnableLargeDocumentHeightMap && ShouldUseLargeDocumentMode(replacementDocument.TextLength, replacementDocument.LineCount);
                QueryEditor.Document = replacementDocument;
            }
            finally
            {
                SuppressMemoryIntensiveDocumentRegistration = false;
                SetSqlFoldingEnabled(EnableSqlFolding);
            }
        }
        finally
        {
            // If the swap failed, the old document is still installed and registration is simply
            // updated. Otherwise a transition reports the old document's size and sentinel as
            // released and registers the new one.
            TextDocument installedDocument = QueryEditor.Document;
            if (ReferenceEquals(installedDocument, oldDocument))
            {
                UpdateMemoryIntensiveDocumentRegistration(
                    installedDocument.TextLength,
                    installedDocument.LineCount);
            }
            else
            {
                long candidateBytes = GetActiveDocumentAccountingBytes(
                    installedDocument.TextLength,
                    installedDocument.LineCount);
                bool shouldRegister = candidateBytes > 0;
                bool candidateAllowsLowMemoryDecommit = shouldRegister && CanActiveDocumentAllowLowMemoryDecommit(installedDocument.TextLength, installedDocument.LineCount);
                IsMemoryIntensiveDocumentRegistered = shouldRegister;
                RegisteredDocumentAllowsLowMemoryDecommit = candidateAllowsLowMemoryDecommit;
                RegisteredDocumentEstimatedBytes = candidateBytes;
                LargeDocumentMemoryReclaimer.TransitionLargeDocument(this, shouldRegister, oldDocument.TextLength, oldDocument.LineCount, oldDocument.LifetimeSentinel, candidateAllowsLowMemoryDecommit, candidateBytes);
            }
        }
    }

    private void QueryEditorDocumentChanged(object? sender, EventArgs e)
    {
        // Re-observes whenever the editor's document is replaced.
        ObserveCurrentDocument();
    }

    /// <summary>
    /// Moves the Changing/Changed subscriptions to the editor's current document, then sets mode
    /// and registration from its size. Does nothing when that document is already observed.
    /// </summary>
    private void ObserveCurrentDocument()
    {
        TextDocument document = QueryEditor.Document;
        if (ReferenceEquals(ObservedDocument, document)) return;

        StopObservingDocument();
        ObservedDocument = document;
        document.Changing += ObservedDocumentChanging;
        document.Changed += ObservedDocumentChanged;
        SetLargeDocumentMode(ShouldUseLargeDocumentMode(document.TextLength, document.LineCount));
        UpdateMemoryIntensiveDocumentRegistration(document.TextLength, document.LineCount);
    }

    private void StopObservingDocument()
    {
        if (ObservedDocument == null) return;
        ObservedDocument.Changing -= ObservedDocumentChanging;
        ObservedDocument.Changed -= ObservedDocumentChanged;
        ObservedDocument = null;
    }

    /// <summary>
    /// Runs before each edit, so mode and memory registration are raised for the size the document
    /// is about to reach.
    /// </summary>
    private void ObservedDocumentChanging(object? sender, DocumentChangeEventArgs e)
    {
        if (RemovalCleanupState != 0 || sender is not TextDocument document) return;

        UndoStack undoStack = document.UndoStack;
        // In normal mode, while the undo stack has recorded nothing yet, the large-mode memory cap
        // is lifted.
        if (!IsLargeDocumentMode && undoStack.AcceptChanges && !undoStack.HasRecordedChanges)
        {
            undoStack.MemorySizeLimit = long.MaxValue;
        }

        // Stored so the Changed handler can match this same edit.
        PendingMemoryDocumentChange = e;
        PendingReleasedDocumentLines = 1;
        int removedLineFeeds = 0;
        // Removed lines are the line span of the removed range in the pre-edit document; the
        // released-lines count never drops below 1.
        if (e.RemovalLength > 0)
        {
            DocumentLine startLine = document.GetLineByOffset(e.Offset);
            DocumentLine endLine = document.GetLineByOffset(e.Offset + e.RemovalLength);
            removedLineFeeds = Math.Max(0, endLine.LineNumber - startLine.LineNumber);
            PendingReleasedDocumentLines = Math.Max(1, removedLineFeeds);
        }

        long candidateCharacters = (long)document.TextLength - e.RemovalLength + e.InsertionLength;
        long candidateLines = candidateCharacters < LargeDocumentCharacterThreshold
            ? Math.Max(1, document.LineCount - removedLineFeeds + CountLineBreaks(e.InsertedText))
            // Large inserts can be extremely slow to scan. Use a conservative byte estimate for the
            // pre-change transition; the post-change event reconciles the exact count below.
            : (long)document.LineCount + e.InsertionLength;

        PrepareForMemoryIntensiveDocument(candidateCharacters, candidateLines);
        // Large mode only switches on here; switching off waits for the Changed handler.
        if (ShouldUseLargeDocumentMode(candidateCharacters, candidateLines)) SetLargeDocumentMode(true);
    }

    private void ObservedDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (RemovalCleanupState != 0 || sender is not TextDocument document) return;

        // After each edit, the mode follows the real size, which may turn it off.
        SetLargeDocumentMode(
            ShouldUseLargeDocumentMode(document.TextLength, document.LineCount));

        long currentBytes = GetActiveDocumentAccountingBytes(document.TextLength, document.LineCount);
        bool shouldRegisterCurrent = currentBytes > 0;
        // The removed text counts as a released source only when it carries a lifetime sentinel,
        // belongs to the edit seen in Changing, and is estimated at 64 MiB or more.
        object? releasedSentinel = (e.RemovedText as RopeTextSource)?.LifetimeSentinel;
        bool releasedSource = ReferenceEquals(PendingMemoryDocumentChange, e) &&
                              releasedSentinel != null &&
                              LargeDocumentMemoryReclaimer.EstimateDocumentBytes(e.RemovalLength, PendingReleasedDocumentLines) >= UndoStackMemorySizeLimit;
        PendingMemoryDocumentChange = null;
        int releasedLines = PendingReleasedDocumentLines;
        PendingReleasedDocumentLines = 1;

        // In that case the transition reports the removed text as released; otherwise a plain
        // registration update runs.
        if (releasedSource)
        {
            bool shouldRegisterCurrentLowMemoryMode = shouldRegisterCurrent &&
                CanActiveDocumentAllowLowMemoryDecommit(document.TextLength, document.LineCount);
            IsMemoryIntensiveDocumentRegistered = shouldRegisterCurrent;
            RegisteredDocumentAllowsLowMemoryDecommit = shouldRegisterCurrentLowMemoryMode;
            RegisteredDocumentEstimatedBytes = currentBytes;
            LargeDocumentMemoryReclaimer.TransitionLargeDocument(
                this,
                shouldRegisterCurrent,
                e.RemovalLength,
                releasedLines,
                releasedSentinel,
                shouldRegisterCurrentLowMemoryMode,
                currentBytes);
        }
        else
        {
            UpdateMemoryIntensiveDocumentRegistration(
                document.TextLength,
                document.LineCount);
        }
    }

    /// <summary>
    /// Installs a caller-built document. It throws ArgumentNullException for null and binds the
    /// document to the calling thread.
    /// </summary>
    public void SetDocument(TextDocument document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        document.SetOwnerThread(Thread.CurrentThread);

        // Temporary lease kept active for the duration and released in finally. Reconciliation
        // runs after it even if the release throws.
        var replacementSentinel = new object();
        LargeDocumentMemoryReclaimer.SetLargeDocumentActive(replacementSentinel, true,
            allowsLowMemoryDecommit: false, estimatedBytes: 0);
        try
        {
            PrepareForMemoryIntensiveDocument(document.TextLength, document.LineCount);
            bool isLargeDocument = ShouldUseLargeDocumentMode(document.TextLength, document.LineCount);
            // Large mode goes on before the swap. It is turned off only after the swap, and only
            // when the new document is small.
            if (isLargeDocument) SetLargeDocumentMode(true);
            AutoCompletionSv.CloseCompletionIfNeeded();
            SuppressSqlFoldStatePersistence = true;
            try
            {
                PendingSqlFoldState = null;
                SqlFolding?.ResetState();
                // The undo step limit is set before the swap, so the installed document uses it
                // from the start.
                document.UndoStack.SizeLimit = UndoStackSizeLimit;
                ReplaceDocument(document);
                QueryEditor.CaretOffset = 0;
            }
            finally { SuppressSqlFoldStatePersistence = false; }
            if (!isLargeDocument) SetLargeDocumentMode(false);
        }
        finally
        {
            try { LargeDocumentMemoryReclaimer.TransitionLargeDocument(replacementSentinel, false, 0, 1, null, false, 0); }
            finally { ReconcileMemoryIntensiveDocumentRegistration(); }
        }
    }

    /// <summary>
    /// Switches the editor and completion to Mongo shell mode. In large mode, highlighting and
    /// range and bracket marks are cleared. Otherwise the completion service highlights the
    /// statement at the caret again.
    /// </summary>
    public void SetMongoShellMode(bool enabled)
    {
        QueryEditor.SetMongoShellMode(enabled);
        AutoCompletionSv.SetMongoShellMode(enabled);
        if (IsLargeDocumentMode)
        {
            QueryEditor.SyntaxHighlighting = null;
            QueryEditor.HighlightRange(null);
            QueryEditor.HighlightBracket(null);
        }
        else
        {
            AutoCompletionSv.HighlightCurrentStatementAtPosition();
        }
    }
    
    #region FindAndReplace
    /// <summary>
    /// Ctrl+F opens the find row. Escape closes it only while it is visible, and otherwise the key
    /// passes through. In WPF, Key.Enter and Key.Return are the same value. Enter in the find field
    /// searches forward and Shift+Enter searches backward; Enter in the replace field replaces.
    /// </summary>
    private void EditorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ShowFindAndReplace();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (FindReplaceSection.Height.Value > 0)
            {
                HideFindAndReplace();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            if (Keyboard.FocusedElement == FindField)
            {
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    FindPrevious(sender, e);
                    e.Handled = true;
                }
                else
                {
                    FindNext(sender, e);
                    e.Handled = true;
                }
            }
            else if (Keyboard.FocusedElement == ReplaceField)
            {
                Replace(sender, e);
                e.Handled = true;
            }
        }
    }

    private void ToggleReplace(object sender, RoutedEventArgs e)
    {
        // A zero-height replace row is hidden. Toggling shows or hides it and moves focus to the
        // matching field.
        if (ReplaceSection.Height.Value > 0)
        {
            ReplaceSection.Height = new GridLength(0);
            FocusOn(FindField);    
        }
        else
        {
            ReplaceSection.Height = new GridLength(0, GridUnitType.Auto);
            FocusOn(ReplaceField);
        }
    }

    private void FindPrevious(object sender, RoutedEventArgs e)
    {
        // Beeps when nothing matches anywhere, wrap-around included.
        if (!FindPrevious(FindField.Text))
        {
            System.Media.SystemSounds.Beep.Play();
        }
    }

    private void FindNext(object sender, RoutedEventArgs e)
    {
        if (!FindNext(FindField.Text))
        {
            System.Media.SystemSounds.Beep.Play();
        }
    }

    private void CloseFindAndReplace(object sender, RoutedEventArgs e)
    {
        HideFindAndReplace();
    }
    
    /// <summary>
    /// Replaces the current selection if it is exactly one match, then selects the next match. It
    /// beeps only if neither happened. GetRegEx is called with its default here, so the selection
    /// test uses a right-to-left regex.
    /// </summary>
    private void Replace(object sender, RoutedEventArgs e)
    {
        if (QueryEditor.IsReadOnly)
        {
            Alert.ShowInMain("Editor is not allowed to edit", "Error", new AlertOption(System.Windows.Window.GetWindow(this), null, MessageBoxButton.OK, null, 0, null, 0, null, 0, null, null, true, false, 500, false));
            return;
        }
        Regex regEx = GetRegEx(FindField.Text);
        // The selected text is tested on its own, apart from the rest of the document.
        string s = QueryEditor.Document.GetText(QueryEditor.SelectionStart, QueryEditor.SelectionLength);
        Match m = regEx.Match(s);
        bool found = false;
        
        if (m.Success && m.Index == 0 && m.Length == s.Length) // Match the current selection before attempting to find next match to replace.
        {
            QueryEditor.Document.Replace(QueryEditor.SelectionStart, QueryEditor.SelectionLength, ReplaceField.Text);
            found = true;
        }

        if (!FindNext(FindField.Text) && !found)
        {
            System.Media.SystemSounds.Beep.Play();
        }
    }

    private void ReplaceAll(object sender, RoutedEventArgs e)
    {
        if (QueryEditor.IsReadOnly)
        {
            Alert.ShowInMain("Editor could not allowed to edit", "Error", new AlertOption(System.Windows.Window.GetWindow(this), null, MessageBoxButton.OK, null, 0, null, 0, null, 0, null, null, true, false, 500, false));
            return;
        }
        // Asks for confirmation, then replaces every match as one undo step.
        if (Alert.Show($"Are you sure you want to Replace All occurences of \"{FindField.Text}\" with \"{ReplaceField.Text}\"?", "Replace All", new AlertOption(null, null, MessageBoxButton.OKCancel, null, 0, null, 0, null, 0, null, null, true, false, 500, false)) == MessageBoxResult.OK)
        {
            Regex regEx = GetRegEx(FindField.Text, leftToRight: true);
            int posDelta = 0;
            // Folding is put in batch mode so it treats the whole run as one mutation.
            SqlFolding?.BeginBatchMutation();
            try
            {
                QueryEditor.BeginChange();
                try 
                { 
                    // Matches come from the text string taken before any replacement, so each
                    // offset is shifted by the length change so far. Example: replacing "ab" with
                    // "xyz" at 0 and 5: the first edit adds 1, so the second replaces at 6.
                    foreach (Match match in regEx.Matches(QueryEditor.Text))
                    {
                        QueryEditor.Document.Replace(posDelta + match.Index, match.Length, ReplaceField.Text);
                        posDelta += ReplaceField.Text.Length - match.Length;
                    }
                }
                finally { QueryEditor.EndChange(); }
            }
            finally { SqlFolding?.EndBatchMutation(); }
        }
    }
    
    /// <summary>
    /// Searches backward from the selection start and wraps to the end of the text when nothing is
    /// found. A match is unfolded, selected and scrolled into view.
    /// </summary>
    private bool FindPrevious(string textToFind)
    {
        var regEx = GetRegEx(textToFind, leftToRight: false);
        // With RightToLeft the search starts at the selection start, so the current match is not
        // found again.
        int nextOffset = regEx.Options.HasFlag(RegexOptions.RightToLeft)
            ? QueryEditor.SelectionStart
            : QueryEditor.SelectionStart + QueryEditor.SelectionLength;
        Match match = regEx.Match(QueryEditor.Text, nextOffset);
        if (!match.Success)
        {
            if (regEx.Options.HasFlag(RegexOptions.RightToLeft))
            {
                match = regEx.Match(QueryEditor.Text, QueryEditor.Text.Length);
            }
            else
            {
                match = regEx.Match(QueryEditor.Text, 0);
            }
        }
        if (match.Success)
        {
            SqlFolding?.RevealRange(match.Index, match.Length);
            QueryEditor.Select(match.Index, match.Length);
            var matchLocation = QueryEditor.Document.GetLocation(match.Index);
            QueryEditor.ScrollTo(matchLocation.Line, matchLocation.Column);
        }
        return match.Success;
    }

    /// <summary>
    /// Selects and reveals a match given a zero-based line, a column and a length. A negative line
    /// skips selection and only focuses the editor.
    /// </summary>
    public void RevealSearchMatch(int line, int column, int length)
    {
        TextDocument? document = QueryEditor.Document;
        if (document == null) return;

        int selectionStart = -1;
        if (line >= 0)
        {
            DocumentLine targetLine = document.GetLineByNumber(
                Math.Max(1, Math.Min(line + 1, document.LineCount)));
            // Column and length are clamped to the line. Example: column 10 and length 20 on a
            // 15-character line give a 5-character selection.
            selectionStart = targetLine.Offset + Math.Min(column, targetLine.Length);
            int selectionLength = Math.Max(0, Math.Min(length, targetLine.EndOffset - selectionStart));
            SqlFolding?.RevealRange(selectionStart, selectionLength);
            // Select synchronously, then scroll after layout; an immediate ScrollTo may observe
            // an unloaded view in large or initially collapsed editors.
            QueryEditor.Select(selectionStart, selectionLength);
        }

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // Nothing happens if the document was swapped before the callback. Scrolling is
            // skipped if the selection moved in the meantime.
            if (!ReferenceEquals(QueryEditor.Document, document)) return;
            if (selectionStart >= 0 && QueryEditor.SelectionStart == selectionStart)
            {
                TextLocation targetLocation = document.GetLocation(selectionStart);
                QueryEditor.ScrollTo(targetLocation.Line, targetLocation.Column);
            }

            Keyboard.Focus(QueryEditor.TextArea);
        });
    }

    /// <summary>
    /// Searches forward from the selection end so the current match is not found again, and wraps
    /// to offset 0. On success it unfolds, selects and scrolls like FindPrevious.
    /// </summary>
    private bool FindNext(string textToFind)
    {
        var regEx = GetRegEx(textToFind, leftToRight: true);
        int nextOffset = regEx.Options.HasFlag(RegexOptions.RightToLeft)
            ? QueryEditor.SelectionStart 
            : QueryEditor.SelectionStart + QueryEditor.SelectionLength;
        Match match = regEx.Match(QueryEditor.Text, nextOffset);
        if (!match.Success)
        {
            if (regEx.Options.HasFlag(RegexOptions.RightToLeft))
            {
                match = regEx.Match(QueryEditor.Text, QueryEditor.Text.Length);
            }
            else
            {
                match = regEx.Match(QueryEditor.Text, 0);
            }
        }
        if (match.Success)
        {
            SqlFolding?.RevealRange(match.Index, match.Length);
            QueryEditor.Select(match.Index, match.Length);
            var matchLocation = QueryEditor.Document.GetLocation(match.Index);
            QueryEditor.ScrollTo(matchLocation.Line, matchLocation.Column);
        }
        return match.Success;
    }

    /// <summary>
    /// Builds the search regex from the current options. leftToRight defaults to false, which adds
    /// RightToLeft.
    /// </summary>
    private Regex GetRegEx(string textToFind, bool leftToRight = false)
    {
        RegexOptions regExOptions = RegexOptions.None;
        if (!leftToRight)
        {
            regExOptions |= RegexOptions.RightToLeft;
        }
        if (IgnoreCase)
        {
            regExOptions |= RegexOptions.IgnoreCase;
        }

        if (RegularExpression)
        {
            // In regex mode the text is used as a pattern as typed; an invalid pattern gives a
            // regex that never matches.
            try
            {
                return new Regex(textToFind, regExOptions);
            }
            catch (ArgumentException)
            {
                return new Regex("(?!)", regExOptions);
            }
        }
        else
        {
            // Plain text is escaped first, so every character matches literally.
            string escapedTextToFind = Regex.Escape(textToFind);

            // Enable wildcard matching
            if (Wildcards)
            {
                // Wildcards work on the escaped text. Example: "sel*t" escapes to "sel\*t" and
                // becomes "sel.*t".
                escapedTextToFind = escapedTextToFind
                    .Replace(@"\*", ".*")
                    .Replace(@"\?", ".");
            }

            // Enable explicit whole word matching
            if (MatchWholeWord)
            {
                escapedTextToFind = @"\b" + escapedTextToFind + @"\b";
            }

            return new Regex(escapedTextToFind, regExOptions);
        }
    }

    /// <summary>
    /// Sets both logical and keyboard focus on the field.
    /// </summary>
    private void FocusOn(TextBox field)
    {
        field.Focus();
        Keyboard.Focus(field);
    }
    #endregion

    #region FindAndReplaceOptions
    /// <summary>
    /// Search options for this control; case is ignored by default.
    /// </summary>
    bool IgnoreCase = true;
    bool MatchWholeWord = false;
    bool RegularExpression = false;
    bool Wildcards = false;
    
    /// <summary>
    /// Builds a fresh menu on each open. Each item starts from its field, and its click handler
    /// copies the new check state back.
    /// </summary>
    private void ShowFindOptions(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new ContextMenu();
        MenuItem ignoreCase = new MenuItem{IsCheckable = true, IsChecked = IgnoreCase}.SetLocalizedHeader("Ignore_case");
        MenuItem matchWholeWord = new MenuItem{IsCheckable = true, IsChecked = MatchWholeWord}.SetLocalizedHeader("Match_whole_word");
        MenuItem regularExpression = new MenuItem{IsCheckable = true, IsChecked = RegularExpression}.SetLocalizedHeader("Regular_Expression");
        MenuItem wildcards = new MenuItem{IsCheckable = true, IsChecked = Wildcards}.SetLocalizedHeader("Wildcards");
        ignoreCase.Click += IgnoreCaseChanged;
        matchWholeWord.Click += MatchWholeWordChanged;
        regularExpression.Click += RegularExpressionChanged;
        wildcards.Click += WildcardsChanged;
        menu.Items.Add(ignoreCase);
        menu.Items.Add(matchWholeWord);
        menu.Items.Add(new Separator());
        menu.Items.Add(regularExpression);
        menu.Items.Add(wildcards);
        menu.IsOpen = true;
    }

    private void WildcardsChanged(object sender, RoutedEventArgs e)
    {
        // Stores the new check state and returns focus to the find field; the other three option
        // handlers do the same for their options.
        if (sender is MenuItem menuItem)
        {
            Wildcards = menuItem.IsChecked;
        }
        FindField.Focus();
        Keyboard.Focus(FindField);
    }

    private void RegularExpressionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            RegularExpression = menuItem.IsChecked;
        }
        FindField.Focus();
        Keyboard.Focus(FindField);
    }

    private void MatchWholeWordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            MatchWholeWord = menuItem.IsChecked;
        }
        FindField.Focus();
        Keyboard.Focus(FindField);
    }

    private void IgnoreCaseChanged(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem)
        {
            IgnoreCase = menuItem.IsChecked;
        }
        FindField.Focus();
        Keyboard.Focus(FindField);
    }
    #endregion
}
