/*
 * Drives a side panel that shows one entry per column for the selected result rows and writes
 * edits back into those rows. SetData stores the selection. ReloadData copies it, with the search
 * text and display settings, into a ReloadSnapshot, builds DetailRow objects on the thread pool
 * and publishes them on the dispatcher only while their generation number is still current. Full
 * native documents follow after a short delay and go into a size-bounded LRU cache. Edits from the
 * native host or the context menu update the rows, push undo entries and raise
 * RowDetailValueChanged. Large edits are tracked until they finish, are superseded or are aborted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class RowDetailController : UserControl
    {
        /// <summary>
        /// Carries every selection and setting value the background build reads, captured on the UI
        /// thread in ReloadData, so BuildDetailRows never touches the text box, AppSetting or the
        /// Selected* fields. Generation is the ReloadGeneration value at capture time.
        /// PublishDetailRows and PublishFullDocuments drop any result whose generation is no longer
        /// the current one.
        /// </summary>
        private sealed class ReloadSnapshot
        {
            public long Generation { get; set; }
            public List<RowInterface> Rows { get; set; } = [];
            public RowType Type { get; set; }
            public SQLItem? Item { get; set; }
            public List<ColumnInterface> Columns { get; set; } = [];
            public string SearchText { get; set; } = "";
            public string SearchStrategy { get; set; } = "fuzzy";
            public QuerySearchOptions SearchOptions { get; set; }
            public bool AutoPrettyJson { get; set; }
            public int CharactersPerLine { get; set; }
            /// <summary>
            /// The newest non-superseded large edit for this exact selection, or null. Only the
            /// column whose index matches shows the edit's snapshot instead of the stored value,
            /// and that column always counts as needing a full document.
            /// </summary>
            public PendingLargeEditState? PendingLargeEdit { get; set; }
            /// <summary>
            /// A PRETTY or MINIFY choice that survives this rebuild only because ReloadData found
            /// its selection context equal to the one being rebuilt.
            /// </summary>
            public DisplayFormatOverrideState? DisplayFormatOverride { get; set; }
            /// <summary>
            /// BinaryCellData.IsFileColumn uses this to decide whether a column is shown as a file
            /// label rather than as text.
            /// </summary>
            public SQLDriver Driver { get; set; } = SQLDriver.Unknown;
            /// <summary>
            /// Combined in each built row's ReadOnly with the per-column rules for overview,
            /// foreign_key and CHECK cells.
            /// </summary>
            public bool ReadOnly { get; set; }
        }

        // A large-cell edit shows its snapshot immediately; the value is
        // materialized on a background thread before it is written to the rows.
        private sealed class PendingLargeEditState
        {
            /// <summary>
            /// Taken from ++LargeEditSequence, so an edit created later carries a higher number.
            /// </summary>
            public long Sequence { get; set; }
            public int ColumnIndex { get; set; }
            public IReadOnlyList<RowInterface> Rows { get; set; } = Array.Empty<RowInterface>();
            public RowType Type { get; set; }
            public SQLItem? Item { get; set; }
            public RowDetailV3LargeTextBuffer.Snapshot Snapshot { get; set; } = null!;
            /// <summary>
            /// Clamped to the range from 0 to the snapshot length when the edit is created. It is
            /// carried into PendingViewportRestore so the reload after the write keeps the same
            /// scroll position.
            /// </summary>
            public int ViewportCharacter { get; set; }
            /// <summary>
            /// Set when a newer edit targets the same column in the same selection, or by
            /// PrepareForDatabaseDiscard. The materialize callback then removes the edit without
            /// writing its value.
            /// </summary>
            public bool Superseded { get; set; }
            /// <summary>
            /// Every path ends with a TrySetResult of Completed, Superseded, Canceled or Faulted,
            /// and never with an exception. RunContinuationsAsynchronously keeps the awaiting code
            /// in FinishPendingEditsAsync from running inline inside those TrySetResult calls on
            /// the dispatcher.
            /// </summary>
            internal readonly TaskCompletionSource<RowDetailEditOutcome> Completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // After a large edit, keep the cell's viewport anchor across the
        // following reload of the same selection.
        private sealed class PendingViewportRestoreState
        {
            /// <summary>
            /// The cell is identified by column index plus the exact row objects, type and item.
            /// PublishDetailRows applies the anchor only when all of them match the published
            /// snapshot.
            /// </summary>
            public int ColumnIndex { get; set; }
            public int ViewportCharacter { get; set; }
            public RowType Type { get; set; }
            public SQLItem? Item { get; set; }
            public IReadOnlyList<RowInterface> Rows { get; set; } = Array.Empty<RowInterface>();
        }

        /// <summary>
        /// ReloadData treats a missing handler as Hidden, so with no subscriber every build is
        /// deferred and NeedReload stays set.
        /// </summary>
        public event RowDetailVisibilityInParentHandler? VisibilityInParent;
        public delegate Visibility RowDetailVisibilityInParentHandler();

        /// <summary>
        /// Raised after new values are written into the row objects, with the affected rows and the
        /// table they belong to.
        /// </summary>
        public event RowDetailValueChangedEventHandler? RowDetailValueChanged;
        public delegate void RowDetailValueChangedEventHandler(RowType type, SQLItem? item, ColumnInterface column, List<RowInterface> rows);

        /// <summary>
        /// Records the format the user chose with PRETTY or MINIFY for one cell, so later rebuilds
        /// show it instead of the AutoPrettyJson setting. PublishDetailRows drops it once no
        /// rebuilt row carries DisplayPrettyOverride. ReloadData drops it when the selection
        /// changes.
        /// </summary>
        private sealed class DisplayFormatOverrideState
        {
            public int ColumnIndex { get; set; }
            public RowType Type { get; set; }
            public SQLItem? Item { get; set; }
            public IReadOnlyList<RowInterface> Rows { get; set; } = Array.Empty<RowInterface>();
            /// <summary>
            /// The transformed JSON string. BuildDetailRows matches it by reference against the
            /// cell's source, so only the very same string instance keeps the override, not a
            /// different string with equal text.
            /// </summary>
            public string Content { get; set; } = string.Empty;
            public bool Pretty { get; set; }
        }

        /// <summary>
        /// Supplies the driver, the read-only refusal check, the undo stack and the table lookup.
        /// When it is null the driver is Unknown and no undo entries are written.
        /// </summary>
        public DatabaseService? DatabaseSv { get; set; }
        /// <summary>
        /// The hosted native body that draws the rows and runs the inline editor. It receives every
        /// new row list through SetRows.
        /// </summary>
        private readonly RowDetailNativeHost NativeHost;
        /// <summary>
        /// Created once in the constructor and passed to both AddHook and RemoveHook.
        /// </summary>
        private readonly HwndSourceHook WheelInputHook;
        private HwndSource? WheelInputSource;
        private RowDetailNativePalette? NativePalette;
        /// <summary>
        /// The rows currently handed to NativeHost. IsCurrentDetailRow requires membership here
        /// before any edit callback may change a row.
        /// </summary>
        private IReadOnlyList<DetailRow> RowData = Array.Empty<DetailRow>();
        private List<ColumnInterface> Columns = new();
        private List<RowInterface>? SelectedRows;
        private SQLItem? SelectedRowItem;
        private RowType SelectedRowType = RowType.Unknown;
        private bool SelectedReadOnly;
        /// <summary>
        /// Set when a reload was skipped because the panel was hidden, or was cancelled by hiding
        /// or unloading. Cleared and acted on by the size-change, visibility and Loaded handlers.
        /// </summary>
        private bool NeedReload;
        /// <summary>
        /// Each CancellationTokenSource field has its own lock, because thread-pool continuations
        /// dispose sources while the UI thread cancels and replaces them.
        /// </summary>
        private readonly object ReloadCancellationSync = new();
        private readonly object FullDocumentCancellationSync = new();
        private readonly object JsonTransformCancellationSync = new();
        /// <summary>
        /// Raised by every ReloadData and CancelReload. Built rows are stamped with it, and
        /// publishing or editing is allowed only while a row's stamp equals the current value.
        /// </summary>
        private long ReloadGeneration;
        private CancellationTokenSource? ReloadCancellation;
        private CancellationTokenSource? FullDocumentCancellation;
        private CancellationTokenSource? JsonTransformCancellation;
        /// <summary>
        /// 64 × 1024 × 1024 = 67,108,864 characters in total across cached documents. Eviction
        /// always keeps at least the newest entry, even when that entry alone is larger.
        /// </summary>
        private const long FullDocumentCacheMaximumCharacters = 64L * 1024L * 1024L;
        /// <summary>
        /// Delay in milliseconds before full documents are built, so a quick run of selection
        /// changes cancels the work before it starts.
        /// </summary>
        private const int FullDocumentBuildDebounceMilliseconds = 75;
        /// <summary>
        /// Keyed by string identity through ReferenceStringComparer, so a lookup hits only with the
        /// same string instance as the cell's OriginalContent. Values are the LRU nodes, so a hit
        /// moves to the front without searching the list.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<CachedFullDocument>> FullDocumentCache =
            new(ReferenceStringComparer.Instance);
        /// <summary>
        /// The front holds the most recently used document; eviction removes from the back.
        /// </summary>
        private readonly LinkedList<CachedFullDocument> FullDocumentCacheLru = new();
        /// <summary>
        /// Running total of Characters over all cached entries. Every add, replace, remove and
        /// eviction adjusts it.
        /// </summary>
        private long FullDocumentCacheCharacters;
        /// <summary>
        /// Set after a large edit is written to the current selection, and consumed and cleared by
        /// the next PublishDetailRows whether or not it matches.
        /// </summary>
        private PendingViewportRestoreState? PendingViewportRestore;
        /// <summary>
        /// Kept in creation order. FindLatestPendingLargeEdit scans from the end so the newest
        /// match wins.
        /// </summary>
        private readonly List<PendingLargeEditState> PendingLargeEdits = new();
        private long LargeEditSequence;
        /// <summary>
        /// PrepareForDatabaseDiscard raises the version and stores the outcome. A
        /// FinishPendingEditsAsync call that saw an older version returns LargeEditBarrierAbort
        /// instead of waiting for success.
        /// </summary>
        private long LargeEditBarrierVersion;
        private RowDetailEditOutcome LargeEditBarrierAbort = RowDetailEditOutcome.Superseded;
        private DisplayFormatOverrideState? DisplayFormatOverride;
        /// <summary>
        /// The search options used by the last build that started. Loaded compares it with the
        /// current settings to re-filter after options changed while the control was unloaded.
        /// </summary>
        private QuerySearchOptions SearchedOptions;
        /// <summary>
        /// 32 × 1024 × 1024 = 33,554,432 bytes; larger binary cells get no thumbnail.
        /// </summary>
        private const int MaximumBinaryPreviewBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Thumbnails are bounded to 640 pixels in both width and height.
        /// </summary>
        private const int BinaryPreviewMaximumPixels = 640;
        /// <summary>
        /// The raw search text, options and DataVersion of the last value search shown.
        /// ShowValueSearch compares against it to decide whether match navigation restarts at the
        /// first match.
        /// </summary>
        private (string Term, QuerySearchOptions Options, long Version)? ValueSearchShown;

        public RowDetailController()
        {
            InitializeComponent();
            WheelInputHook = WheelInputWindowProc;
            NativeHost = new RowDetailNativeHost(this) { Focusable = false };
            NativeBodyContainer.Children.Add(NativeHost);
            // A reload deferred while hidden also runs on the next size change once the panel is
            // visible.
            SizeChanged += ReloadDataIfNeeded;
            IsVisibleChanged += RowDetailIsVisibleChanged;
            Loaded += RowDetailLoaded;
            Unloaded += RowDetailUnloaded;
        }

        public void OnAnyMouseDown()
        {
            // Commits an open inline editor, so a click anywhere else writes the typed value
            // before focus moves on.
            NativeHost.CommitEditor();
        }

        internal void PrepareForDatabaseDiscard(RowDetailEditOutcome outcome = RowDetailEditOutcome.Superseded)
        {
            // Raising the barrier makes any FinishPendingEditsAsync that is already waiting return
            // the given outcome, instead of reporting success for edits that will never be
            // written.
            LargeEditBarrierVersion += 1;
            LargeEditBarrierAbort = outcome;
            CancelReload(false);
            // Marking each edit superseded before completing it means its materialize callback, if
            // it runs later, only removes it and writes nothing.
            foreach (var pending in PendingLargeEdits)
            {
                pending.Superseded = true;
                pending.Completion.TrySetResult(outcome);
            }
            PendingLargeEdits.Clear();
            PendingViewportRestore = null;
            NativeHost.CancelEditor();
            // Cells stop showing unsaved large text, so the next draw shows the stored values.
            foreach (var row in RowData) row.PendingDisplaySnapshot = null;
        }

        private IntPtr WheelInputWindowProc(IntPtr hwnd, int message, IntPtr wParam,
            IntPtr lParam, ref bool handled)
        {
            // The hook sees every message sent to the whole window, so it acts only while this
            // control and its native body are actually shown and no earlier hook has handled the
            // message.
            if (handled || !IsLoaded || !IsVisible || !IsEnabled ||
                !NativeBodyContainer.IsVisible || !NativeHost.IsVisible)
                return IntPtr.Zero;
            // The native body consumes the wheel before a parent can scroll.
            handled = NativeHost.TryHandleWheelMessage(message, wParam);
            // The return value is always zero. Only the handled flag, set when NativeHost takes
            // the wheel message, stops further processing.
            return IntPtr.Zero;
        }

        private void AttachWheelInputSource()
        {
            // When the control has no window source, for example while it is detached, any hook on
            // a previous window is removed.
            if (PresentationSource.FromVisual(this) is not HwndSource source)
            {
                DetachWheelInputSource();
                return;
            }
            // Re-attaching to the same window would add the hook twice, so nothing changes when
            // the source is the same.
            if (ReferenceEquals(WheelInputSource, source)) return;
            DetachWheelInputSource();
            WheelInputSource = source;
            WheelInputSource.AddHook(WheelInputHook);
        }

        private void DetachWheelInputSource()
        {
            WheelInputSource?.RemoveHook(WheelInputHook);
            WheelInputSource = null;
        }

        /// <summary>
        /// Increased by SetData and ClearData. It is part of ValueSearchShown, so a new selection
        /// restarts value-match navigation at the first match.
        /// </summary>
        internal long DataVersion { get; private set; }

        private void ReloadDataIfNeeded(object sender, SizeChangedEventArgs e)
        {
            if (NeedReload && IsVisible)
            {
                // Clearing the flag before ReloadData keeps a second size change from starting
                // another build.
                NeedReload = false;
                ReloadData();
            }
        }

        private void RowDetailIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                // Hiding cancels any build in flight and marks the panel dirty, so showing it
                // again rebuilds from the current selection.
                CancelReload(markDirty: true);
                return;
            }
            if (NeedReload)
            {
                NeedReload = false;
                ReloadData();
            }
        }

        private void RowDetailUnloaded(object sender, RoutedEventArgs e)
        {
            // Removes the settings subscription, the window hook, in-flight work, cached documents
            // and thumbnails. Loaded restores the subscription and the hook and rebuilds if
            // needed.
            RowSearchSettings.Changed -= RowSearchOptionsChanged;
            DetachWheelInputSource();
            CancelReload(markDirty: true);
            ClearFullDocumentCache();
            DisposeBinaryPreviews(RowData);
        }

        private void RowDetailLoaded(object sender, RoutedEventArgs e)
        {
            AttachWheelInputSource();
            // Removing before adding keeps repeated Loaded events from subscribing the handler
            // more than once.
            RowSearchSettings.Changed -= RowSearchOptionsChanged;
            RowSearchSettings.Changed += RowSearchOptionsChanged;
            if (NeedReload && IsVisible)
            {
                NeedReload = false;
                ReloadData();
            }
            else if (SearchedOptions != RowSearchSettings.Options)
            {
                // When no rebuild is pending but the search options changed while unloaded, the
                // filter is re-run with the new options.
                RowSearchOptionsChanged();
            }
        }

        // Case mode and syntax-aware search change the displayed filter
        // without touching the query text box, so re-run the filter.
        private void RowSearchOptionsChanged()
        {
            // With an empty search box the options affect nothing, so no rebuild happens.
            if (SearchColumnTextBox.Text.Length > 0) ReloadData();
        }

        public void SetData(List<RowInterface> rows,
                            List<ColumnInterface> columns,
                            RowType type,
                            SQLItem? item)
        {
            // The public entry point always passes readOnly as false, so the rows it supplies stay
            // editable.
            SetData(rows, columns, type, item, false);
        }

        // Read-only snapshots keep the body visible but refuse edits.
        internal void SetData(List<RowInterface> rows,
                              List<ColumnInterface> columns,
                              RowType type,
                              SQLItem? item,
                              bool readOnly)
        {
            // An open editor is committed first, so its value goes to the previous selection
            // before the fields below are replaced.
            CommitEditingValue();
            // The new version makes the next ShowValueSearch treat the search as new.
            DataVersion++;
            Columns = columns;
            SelectedRows = rows;
            SelectedRowItem = item;
            SelectedRowType = type;
            SelectedReadOnly = readOnly;
            ReloadData();
        }

        public void ReloadData()
        {
            // Coalesce immediately; old asynchronous builders may finish after
            // this but will fail the published-generation check.
            long generation = Interlocked.Increment(ref ReloadGeneration);
            // Pending JSON transforms and full-document builds belong to the rows being replaced,
            // so they are cancelled together with the previous build.
            CancelJsonTransform();
            CancelFullDocumentLoad();
            CancellationTokenSource cancellation = new();
            CancellationToken cancellationToken = cancellation.Token;
            // The new source is installed and the old one cancelled under the lock. The old source
            // is disposed later by its own CompleteReloadCancellation call.
            lock (ReloadCancellationSync)
            {
                CancellationTokenSource? oldCancellation = ReloadCancellation;
                ReloadCancellation = cancellation;
                oldCancellation?.Cancel();
            }
            // ToList copies both lists, so a later SetData or a change to the caller's lists does
            // not alter what the background build reads.
            List<RowInterface> selectedRows = SelectedRows?.ToList() ?? new();
            List<ColumnInterface> columns = Columns?.ToList() ?? new();
            bool hasContent = selectedRows.Count > 0;
            RightSidebarTutorial.Visibility = hasContent ? Visibility.Hidden : Visibility.Visible;
            NativeBodyContainer.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
            // With no selected rows the panel shows the tutorial and an empty body at once,
            // without any background work.
            if (!hasContent)
            {
                NeedReload = false;
                NativeHost.IsInputEnabled = true;
                ReplaceRowData(Array.Empty<DetailRow>());
                CompleteReloadCancellation(cancellation);
                return;
            }
            // Don't start a hidden search until the Row Detail becomes visible again.
            Visibility visibilityInParent = VisibilityInParent?.Invoke() ?? Visibility.Hidden;
            // Hidden builds are not started. The cancelled source is still completed so it is
            // disposed, and NeedReload makes a later show run the build.
            if (!IsVisible || visibilityInParent != Visibility.Visible)
            {
                NeedReload = true;
                cancellation.Cancel();
                CompleteReloadCancellation(cancellation);
                return;
            }
            NeedReload = false;
            // Refuse input while the replacement snapshot is being built.
            NativeHost.IsInputEnabled = false;
            // Input stays disabled until PublishDetailRows or CompleteCancelledReload enables it
            // again.
            PendingLargeEditState? pendingLargeEdit =
                FindLatestPendingLargeEdit(selectedRows, SelectedRowType, SelectedRowItem);
            // A format override made for a different selection is dropped here, so it cannot
            // change how another cell's JSON is shown.
            DisplayFormatOverrideState? disposition = DisplayFormatOverride;
            if (disposition != null &&
                !IsSameSelectionContext(disposition.Rows, disposition.Type, disposition.Item,
                    selectedRows, SelectedRowType, SelectedRowItem))
            {
                DisplayFormatOverride = null;
                disposition = null;
            }
            var snapshot = new ReloadSnapshot
            {
                Generation = generation,
                Rows = selectedRows,
                Columns = columns,
                Type = SelectedRowType,
                Item = SelectedRowItem,
                ReadOnly = SelectedReadOnly,
                SearchText = SearchColumnTextBox.Text,
                SearchStrategy = AppDelegate.AppSetting.SearchMatchingStategy,
                SearchOptions = RowSearchSettings.Options,
                AutoPrettyJson = AppDelegate.AppSetting.IsEnabledAutoPrettyJson,
                CharactersPerLine = NativeHost.EstimatedCharactersPerLine,
                Driver = DatabaseSv?.database?.Driver() ?? SQLDriver.Unknown,
                PendingLargeEdit = pendingLargeEdit,
                DisplayFormatOverride = disposition
            };
            // Recorded when the build starts, not when it publishes, so Loaded compares against
            // the options actually requested.
            SearchedOptions = snapshot.SearchOptions;

            // Cancellation inside the build becomes a result flagged IsCancelled, so the
            // continuation normally sees a completed task and checks the flag.
            Task.Run(() =>
                {
                    try
                    {
                        return BuildDetailRows(snapshot, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return new DetailBuildResult { IsCancelled = true };
                    }
                })
                .ContinueWith(task =>
                {
                    // Reading Exception marks the fault as observed. Input is re-enabled only if
                    // no newer reload has started.
                    if (task.IsFaulted)
                    {
                        _ = task.Exception;
                        CompleteCancelledReload(snapshot);
                        CompleteReloadCancellation(cancellation);
                        return;
                    }
                    if (task.IsCanceled || task.Result.IsCancelled || cancellationToken.IsCancellationRequested)
                    {
                        // A cancelled build may already hold decoded thumbnails, so they are
                        // disposed here because nobody else will own them.
                        if (!task.IsCanceled) DisposeBinaryPreviews(task.Result.Rows);
                        CompleteCancelledReload(snapshot);
                        CompleteReloadCancellation(cancellation);
                        return;
                    }
                    // PublishDetailRows runs on the UI thread and checks the generation again,
                    // because another ReloadData may have started while this callback waited in
                    // the dispatcher queue.
                    Dispatcher.BeginInvoke(DispatcherPriority.DataBind,
                        new Action(() => PublishDetailRows(snapshot, cancellation, cancellationToken, task.Result)));
                },
                TaskScheduler.Default);
        }

        /// <summary>
        /// Chooses one of three search modes. Text starting with '&gt;' is a value search over all
        /// columns. Text without '&gt;' under non-default options filters column names through
        /// RowDetailValueSearch. Any other text filters names through RegexFilter with the
        /// configured strategy. Example: "&gt;" alone gives the term "" (not null), so every column
        /// is kept, nothing is filtered and no highlights are set.
        /// </summary>
        private DetailBuildResult BuildDetailRows(ReloadSnapshot snapshot,
                                                  CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return new DetailBuildResult { IsCancelled = true };
            string? valueSearchTerm = ValueSearchTerm(snapshot.SearchText);
            RowDetailValueSearch? valueSearch = string.IsNullOrEmpty(valueSearchTerm)
                ? null
                : new RowDetailValueSearch(valueSearchTerm, snapshot.SearchOptions);
            // Non-default search options filter column names with the value
            // search matcher instead of the matching strategy.
            bool formatSearch = valueSearchTerm is null &&
                                snapshot.SearchOptions != default;
            // nameSearch is built only when the text has visible characters. With blank text under
            // non-default options, every column is kept.
            RowDetailValueSearch? nameSearch = formatSearch &&
                !string.IsNullOrWhiteSpace(snapshot.SearchText)
                ? new RowDetailValueSearch(snapshot.SearchText, snapshot.SearchOptions)
                : null;
            List<ColumnInterface> filteredColumns =
                nameSearch != null ? snapshot.Columns.Where(column => nameSearch.Contains(column.Name)).ToList()
                : (valueSearchTerm != null || formatSearch)
                    ? snapshot.Columns
                    : RegexFilter.Filter(snapshot.SearchText, snapshot.Columns,
                        snapshot.SearchStrategy, column => column.Name);
            List<DetailRow> rows = new(filteredColumns.Count);
            // Binary previews are decoded after filtering, so columns that are
            // filtered out never decode.
            List<(DetailRow Row, ColumnInterface Column)>? binaryPreviews = null;
            // The token is checked once per column, so cancellation takes effect between columns
            // as well as inside the preview and search calls.
            foreach (var column in filteredColumns)
            {
                if (cancellationToken.IsCancellationRequested)
                    return new DetailBuildResult { IsCancelled = true };
                DetailRow detailRow;
                if (IsBinaryDetailColumn(snapshot, column))
                {
                    // Binary cells show a file label instead of their bytes.
                    detailRow = BuildBinaryDetailRow(snapshot, column, cancellationToken, out bool hasValue);
                    // A null row means the value read was cancelled.
                    if (detailRow == null) return new DetailBuildResult { IsCancelled = true };
                    // Under a value search, binary cells are kept only when their column name
                    // matches, because their bytes are never searched.
                    if (valueSearch == null || valueSearch.Contains(detailRow.Name))
                    {
                        rows.Add(detailRow);
                        if (hasValue) (binaryPreviews ??= new()).Add((detailRow, column));
                    }
                    continue;
                }

                ColumnValueSnapshot value = ReadColumnValue(snapshot.Rows, column, cancellationToken);
                if (value.IsCancelled)
                    return new DetailBuildResult { IsCancelled = true };
                // When the value comes from a large shared ASCII field, the source string stays
                // empty and the text is read from Origin on demand. Every other value goes through
                // GetCellValue, which also chooses the placeholder.
                var (source, placeHolder) = (value.Origin is not null && !value.IsMultiple && value.Constant is null)
                    ? ("", "")
                    : GetCellValue(value.Value, value.IsMultiple, column,
                        value.Constant, snapshot.Type);
                // Only the column the pending large edit targets shows that edit's snapshot.
                var pendingLargeEdit = snapshot.PendingLargeEdit?.ColumnIndex == column.Index
                    ? snapshot.PendingLargeEdit
                    : null;
                // The stored override applies to this column when the value is Origin-backed, or
                // when the cell's source is the same string instance recorded in the override.
                var formatVerdict =
                    snapshot.DisplayFormatOverride?.ColumnIndex == column.Index &&
                    (value.Origin is not null || ReferenceEquals(
                        snapshot.DisplayFormatOverride.Content, source))
                    ? (bool?)snapshot.DisplayFormatOverride.Pretty
                    : null;
                // Without an override, pretty display follows AutoPrettyJson and applies only to
                // string and JSON columns.
                bool displayPretty = formatVerdict ?? (snapshot.AutoPrettyJson &&
                    (column.IsString() || column.IsJson()));
                if (cancellationToken.IsCancellationRequested)
                    return new DetailBuildResult { IsCancelled = true };
                RowDetailV3DisplayPreview.Result preview;
                try
                {
                    // The Origin path hands the preview a text reader and a length, so a large
                    // field is never turned into one string just to build the preview.
                    preview = value.Origin is not null
                        ? RowDetailV3DisplayPreview.Create(
                            value.Origin.GetText, value.Origin.Length,
                            displayPretty, cancellationToken)
                        : RowDetailV3DisplayPreview.Create(
                            source, displayPretty, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return new DetailBuildResult { IsCancelled = true };
                }
                if (cancellationToken.IsCancellationRequested)
                    return new DetailBuildResult { IsCancelled = true };
                int characterCount = value.Origin?.Length ?? source.Length;
                // A pending large edit always counts as needing a full document, so its column
                // keeps showing the snapshot rather than a preview.
                bool requiresFullDocument = pendingLargeEdit is not null ||
                    RequiresFullDocument(characterCount, preview);
                RowDetailV3NativeDocument? pendingDocument = null;
                // A raw document is built right away so the cell shows its complete text. The flag
                // then stays true only when a pretty document is still wanted: pretty display, a
                // pretty preview and fewer than 262144 characters. Example: a 10,000-character
                // pretty JSON value gets a raw document now and a queued pretty one. A
                // 300,000-character value keeps only the raw document.
                if (pendingLargeEdit is null && requiresFullDocument)
                {
                    pendingDocument = value.Origin is not null
                        ? RowDetailV3NativeDocument.CreateFromOrigin(
                            value.Origin, snapshot.CharactersPerLine)
                        : RowDetailV3NativeDocument.CreateRaw(source, snapshot.CharactersPerLine);
                    requiresFullDocument = displayPretty && preview.Pretty &&
                        characterCount < 262144;
                }
                // ReadOnly combines the snapshot flag, every overview column except comment, any
                // foreign_key column and the CHECK rules. DataType stays empty for structure,
                // index and check rows.
                detailRow = new DetailRow
                {
                    OriginalContent = source,
                    TextOrigin = value.Origin,
                    Content = source,
                    DisplayContent = preview.Text,
                    DisplayContentTruncated = preview.Truncated,
                    DisplayContentIsPretty = preview.Pretty,
                    NeedsCellScrollbar = preview.Truncated,
                    DisplayPrettyOverride = formatVerdict,
                    DisplayDocument = pendingDocument,
                    PendingDisplaySnapshot = pendingLargeEdit?.Snapshot,
                    DisplayViewportCharacter = pendingLargeEdit?.ViewportCharacter ?? 0,
                    RequiresFullDocument = requiresFullDocument,
                    PlaceHolder = placeHolder,
                    Name = column.Name,
                    DataType = snapshot.Type == RowType.Structure || snapshot.Type == RowType.Index
                        || snapshot.Type == RowType.Check
                        ? "" : DataTypeHelper.GetName(column),
                    Type = snapshot.Type,
                    Table = snapshot.Item,
                    ColumnIndex = column.Index,
                    Generation = snapshot.Generation,
                    SourceRows = snapshot.Rows,
                    ReadOnly = snapshot.ReadOnly ||
                        snapshot.Type == RowType.Overview && column.Name != "comment" ||
                        column.Name == "foreign_key" || IsCheckDetailReadOnly(snapshot, column),
                    DatabaseType = column.DefinedType,
                    Constant = value.Constant,
                    RowType = IsBooleanCell(snapshot.Type, column.Name) ? DetailRowType.BOOLEAN : DetailRowType.REGULAR
                };
                // A cell survives a value search when its value matches or, failing that, when its
                // column name matches.
                if (valueSearch != null)
                {
                    bool matched;
                    try { matched = SearchValue(valueSearch, detailRow, value, pendingLargeEdit, cancellationToken); }
                    catch (OperationCanceledException) { return new DetailBuildResult { IsCancelled = true }; }
                    if (!matched && !valueSearch.Contains(detailRow.Name)) continue;
                }
                rows.Add(detailRow);
            }
            // Name highlights follow the same mode that did the filtering. A plain name filter
            // highlights through RegexFilter with the same strategy.
            if (valueSearch != null)
            {
                foreach (DetailRow detailRow in rows)
                    detailRow.NameHighlights = valueSearch.NameRanges(detailRow.Name);
            }
            else if (nameSearch != null)
            {
                foreach (DetailRow detailRow in rows)
                    detailRow.NameHighlights = nameSearch.NameRanges(detailRow.Name);
            }
            else if (valueSearchTerm is null && !formatSearch &&
                     !string.IsNullOrEmpty(snapshot.SearchText))
            {
                foreach (DetailRow detailRow in rows)
                    detailRow.NameHighlights = RegexFilter.Highlights(
                        detailRow.Name, snapshot.SearchText, snapshot.SearchStrategy);
            }
            // Thumbnails are decoded last, from the first selected row, and only for cells flagged
            // hasValue, which requires a single shared value.
            if (binaryPreviews != null)
            {
                foreach (var (detailRow, column) in binaryPreviews)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Every thumbnail made so far in this build is disposed before the
                        // cancelled result is returned.
                        DisposeBinaryPreviews(rows);
                        return new DetailBuildResult { IsCancelled = true };
                    }
                    detailRow.BinaryPreview = CreateBinaryPreview(
                        snapshot.Rows[0], column);
                }
            }
            return new DetailBuildResult { Rows = rows };
        }

        private static string? ValueSearchTerm(string? searchText)
        {
            // Example: ">  id " gives "id", ">" gives "", and "id" or null gives null, which means
            // no value search.
            if (searchText is null || !searchText.StartsWith(">", StringComparison.Ordinal)) return null;
            return searchText.Substring(1).Trim();
        }

        /// <summary>Decides whether a '>' content search keeps this column; a
        /// pending large edit's snapshot stands in for the cell's value.</summary>
        private static bool SearchValue(RowDetailValueSearch search, DetailRow row,
            ColumnValueSnapshot value, PendingLargeEditState? pendingLargeEdit, CancellationToken cancellationToken)
        {
            // Cells showing several values, a constant or a file never match by content; they can
            // still be kept by name.
            if (value.IsMultiple || value.Constant is not null || row.IsBinary) return false;
            // Boolean and enumerated values are matched as their displayed text.
            if (row.RowType == DetailRowType.BOOLEAN || (row.DatabaseType?.Define.Count ?? 0) > 0)
                return search.Contains(row.Content);
            // The text searched is, in order of preference, the pending edit's snapshot, the
            // cell's native document, or the preview text. The ranges found are stored on the row
            // for navigation.
            bool matched;
            IReadOnlyList<QuerySearchRange> ranges;
            if (pendingLargeEdit is not null)
            {
                RowDetailV3LargeTextBuffer.Snapshot backing = pendingLargeEdit.Snapshot;
                matched = search.Search(backing.Length, backing.GetText,
                    cancellationToken, out ranges);
            }
            else if (row.DisplayDocument is RowDetailV3NativeDocument document)
            {
                matched = search.Search(document.Length, document.GetText, cancellationToken, out ranges);
                // Remember which document produced these ranges so a later
                // rebuild can rescan.
                row.ValueMatchesDocument = document;
            }
            else
            {
                string text = row.DisplayContent;
                matched = search.Search(text.Length,
                    (offset, length) => text.Substring(offset, length),
                    cancellationToken, out ranges);
            }
            row.ValueMatches = ranges;
            return matched;
        }

        private static bool IsBinaryDetailColumn(ReloadSnapshot snapshot, ColumnInterface column)
        {
            // Only table-data rows with at least one selected row can be file cells. Structure,
            // index, overview, trigger, statistic and CHECK rows never are.
            bool isRowData = snapshot.Rows.Count > 0 && snapshot.Type != RowType.Structure
                && snapshot.Type != RowType.Index && snapshot.Type != RowType.Overview
                && snapshot.Type != RowType.Trigger && snapshot.Type != RowType.ItemStatistic
                && snapshot.Type != RowType.Check;
            return isRowData && BinaryCellData.IsFileColumn(column, snapshot.Driver);
        }

        // A CHECK definition on a structure row is editable only while the row
        // is staged for insert. CHECK rows follow the database's support.
        private static bool IsCheckDetailReadOnly(ReloadSnapshot snapshot, ColumnInterface column)
        {
            // Example: a structure row's check cell on an item with WillInsert true is editable,
            // and on any other item it is read-only.
            if (snapshot.Type == RowType.Structure && column.Name == "check")
                return !(snapshot.Item?.WillInsert ?? false);
            if (snapshot.Type != RowType.Check) return false;
            // In CHECK rows, column_name is always read-only, and a single read-only selected row
            // makes the whole cell read-only.
            return column.Name is "column_name" || snapshot.Rows.Any(SQLCheck.IsReadOnlyRow) ||
                SQLCheck.Support(snapshot.Item?.Database) != SQLCheckSupport.Editable;
        }

        private static DetailRow? BuildBinaryDetailRow(ReloadSnapshot snapshot, ColumnInterface column,
            CancellationToken cancellationToken, out bool hasValue)
        {
            // Returns null only when reading the value was cancelled. hasValue is false for
            // multiple values or when no label can be produced.
            ColumnValueSnapshot value = ReadColumnValue(snapshot.Rows, column, cancellationToken);
            hasValue = false;
            if (value.IsCancelled) return null;
            string label = "";
            hasValue = !value.IsMultiple && BinaryCellData.TryGetLabel(snapshot.Rows[0], column, out label);
            var detailRow = new DetailRow
            {
                Name = column.Name,
                DataType = DataTypeHelper.GetName(column),
                Type = snapshot.Type,
                Table = snapshot.Item,
                ColumnIndex = column.Index,
                Generation = snapshot.Generation,
                SourceRows = snapshot.Rows
            };
            detailRow.Constant = value.IsMultiple ? null : value.Constant;
            detailRow.OriginalContent = hasValue ? label : "";
            detailRow.Content = hasValue ? label : "";
            detailRow.DisplayContent = hasValue ? label : "";
            // The placeholder is "Multiple values" for differing rows, otherwise the row's
            // constant, then NULL when there is no label.
            detailRow.PlaceHolder = value.IsMultiple
                ? "Multiple values"
                : value.Constant ?? (hasValue ? "" : "NULL");
            detailRow.IsBinary = true;
            return detailRow;
        }

        // Only bounded image content gets a thumbnail; anything else returns
        // null and the cell shows its file label.
        private static System.Drawing.Image? CreateBinaryPreview(RowInterface row, ColumnInterface column)
        {
            // Only the first 16 bytes and the total length are read first, so oversized or
            // non-image content is rejected before the full bytes are loaded.
            if (!BinaryCellData.TryGetHead(row, column, 16, out byte[] head, out long length, out _) ||
                length > MaximumBinaryPreviewBytes || !BinaryCellData.IsImage(head))
                return null;
            byte[]? bytes = BinaryCellData.GetBytes(row, column);
            if (bytes == null) return null;
            return BinaryFileActions.CreateThumbnail(bytes, BinaryPreviewMaximumPixels, BinaryPreviewMaximumPixels);
        }

        private static void DisposeBinaryPreviews(IEnumerable<DetailRow> rows)
        {
            // Each thumbnail is disposed and the reference cleared, so a second call on the same
            // rows does nothing more.
            foreach (DetailRow detailRow in rows)
            {
                detailRow.BinaryPreview?.Dispose();
                detailRow.BinaryPreview = null;
            }
        }

        private static ColumnValueSnapshot ReadColumnValue(
            List<RowInterface> rows,
            ColumnInterface column,
            CancellationToken cancellationToken)
        {
            // Requires at least one row. The constant is taken from the first row only.
            RowInterface first = rows[0];
            string? constant = first.Constant(column.Index);
            // Fast path: when the first row holds this field as compact UTF-8 of at least 262144
            // bytes and it is pure ASCII, rows are compared as stored fields and the result refers
            // to the field through Origin instead of a decoded string.
            if (first is CompactRowData firstCompact &&
                firstCompact.TryGetCompactUtf8Field(column.Index, out CompactUtf8Field firstField) &&
                firstField.ByteLength >= 262144 && firstField.IsAscii())
            {
                // Compare large ASCII cells as their retained fields instead of
                // decoding each selected row. Any difference produces the
                // multiple-value state.
                for (int index = 1; index < rows.Count; index++)
                {
                    // (index & 0xFF) == 0 checks the token only at indexes 256, 512 and so on,
                    // which keeps the check out of most iterations.
                    if ((index & 0xFF) == 0 && cancellationToken.IsCancellationRequested)
                        return new ColumnValueSnapshot(null, constant, false, isCancelled: true);
                    // A row that is not compact, or whose field differs, yields the multiple-value
                    // state with empty text.
                    if (rows[index] is not CompactRowData compact ||
                        !firstCompact.CompactUtf8Equals(column.Index, compact))
                        return new ColumnValueSnapshot("", constant, true);
                }
                return new ColumnValueSnapshot(null, constant, false,
                    origin: RowDetailV3TextOrigin.FromCompact(firstField));
            }
            // Slow path: values are compared as strings with ordinal comparison, and two nulls
            // count as equal. Example: "a", "a", null gives multiple values, while null, null
            // gives a single null shown as NULL.
            string? value = first.LastRaw(column.Index);
            for (int index = 1; index < rows.Count; index++)
            {
                if ((index & 0xFF) == 0 && cancellationToken.IsCancellationRequested)
                    return new ColumnValueSnapshot(value, constant, false, isCancelled: true);
                if (!string.Equals(value, rows[index].LastRaw(column.Index), StringComparison.Ordinal))
                    return new ColumnValueSnapshot("", constant, true);
            }
            return new ColumnValueSnapshot(value, constant, false);
        }

        private void PublishDetailRows(ReloadSnapshot snapshot,
                                       CancellationTokenSource cancellation,
                                       CancellationToken cancellationToken,
                                       DetailBuildResult result)
        {
            // A result is published only if its token is uncancelled, its generation is still the
            // newest and its source is still the one installed. Otherwise its thumbnails are
            // disposed.
            if (cancellationToken.IsCancellationRequested ||
                snapshot.Generation != Interlocked.Read(ref ReloadGeneration) ||
                !ReferenceEquals(cancellation, ReloadCancellation))
            {
                DisposeBinaryPreviews(result.Rows);
                CompleteCancelledReload(snapshot);
                CompleteReloadCancellation(cancellation);
                return;
            }
            // The restore request is used at most once. It applies only to the same selection, and
            // only to a cell that shows a document or a pending snapshot.
            PendingViewportRestoreState? viewportRestore = PendingViewportRestore;
            PendingViewportRestore = null;
            if (viewportRestore != null && IsSameSelectionContext(
                viewportRestore.Rows, viewportRestore.Type, viewportRestore.Item,
                snapshot.Rows, snapshot.Type, snapshot.Item))
            {
                DetailRow? restoredRow = result.Rows.Find(
                    row => row.ColumnIndex == viewportRestore.ColumnIndex);
                if (restoredRow is not null &&
                    (restoredRow.DisplayDocument is not null ||
                     restoredRow.PendingDisplaySnapshot is not null))
                    restoredRow.DisplayViewportCharacter =
                        viewportRestore.ViewportCharacter;
            }
            // Cached pretty documents are attached before the rows are displayed, so those cells
            // skip the queued full-document build.
            ApplyCachedFullDocuments(snapshot, result.Rows);

            // The override is cleared only if it is still the one this build used. An override set
            // by a transform while the build ran is left alone.
            if (snapshot.DisplayFormatOverride != null &&
                ReferenceEquals(DisplayFormatOverride, snapshot.DisplayFormatOverride))
            {
                // Once no row carries the override any more, the global setting
                // is effective again.
                if (!result.Rows.Any(row => row.DisplayPrettyOverride.HasValue))
                    DisplayFormatOverride = null;
            }
            // Row data is replaced before the value search runs, so the match list refers to the
            // rows now displayed, and input is enabled only after both steps.
            ReplaceRowData(result.Rows);
            ShowValueSearch(snapshot.SearchText, snapshot.SearchOptions, result.Rows);
            NativeHost.IsInputEnabled = true;
            QueueFullDocuments(snapshot, result.Rows);
            CompleteReloadCancellation(cancellation);
        }

        private void ShowValueSearch(string searchText, QuerySearchOptions options,
                                     IReadOnlyList<DetailRow> rows)
        {
            // An empty or absent term clears the match display and forgets the previous search
            // state.
            string? term = ValueSearchTerm(searchText);
            if (term is null || term.Length == 0)
            {
                ValueSearchShown = null;
                NativeHost.SetValueMatches(null, 0, false);
                return;
            }
            // Rows whose display document changed since their last scan are rescanned before the
            // matches are collected.
            RefreshValueMatches(rows, term, options);
            // The stored term is the raw box text including '>', so typing another character
            // counts as a new search. Example: ">ab" after ">a" restarts at match 0, while the
            // same text with the same options and version keeps the current match index.
            var state = (searchText, options, DataVersion);
            // A new query, option change or content version restarts at the
            // first match; otherwise the current match is kept.
            bool newSearch = ValueSearchShown is null ||
                ValueSearchShown.Value.Term != state.searchText ||
                ValueSearchShown.Value.Options != state.options ||
                ValueSearchShown.Value.Version != state.DataVersion;
            ValueSearchShown = state;
            NativeHost.SetValueMatches(CollectValueMatches(rows),
                newSearch ? 0 : NativeHost.ValueMatchIndex, newSearch);
        }

        /// <summary>Rescans rows whose display document changed for the current
        /// '>' search, so the highlight and count follow without resetting to
        /// the first match.</summary>
        private void RefreshValueSearch(IEnumerable<DetailRow> rows)
        {
            // Called after full documents are published. The match list is replaced only when at
            // least one row was rescanned, and the current match position is kept.
            if (ValueSearchShown is not { } shown) return;
            string? term = ValueSearchTerm(shown.Term);
            if (term is null || term.Length == 0 || !RefreshValueMatches(rows, term, shown.Options)) return;
            // Matches are collected from all displayed rows, not only the rescanned ones, so the
            // total count stays complete.
            NativeHost.ReplaceValueMatches(CollectValueMatches(RowData));
        }

        /// <summary>Re-scans cells whose display document changed since the
        /// previous value search.</summary>
        private static bool RefreshValueMatches(IEnumerable<DetailRow> rows, string term,
            QuerySearchOptions options)
        {
            // This runs on the UI thread without a cancellation token. Rows never scanned against
            // a document, or scanned against the current one, are skipped.
            RowDetailValueSearch search = new(term, options);
            bool changed = false;
            foreach (DetailRow row in rows)
            {
                // Only invalidate ranges produced against an older display
                // document; a pending large-edit backing keeps its ranges.
                if (row.ValueMatchesDocument is not RowDetailV3NativeDocument previous ||
                    row.DisplayDocument is not RowDetailV3NativeDocument current ||
                    ReferenceEquals(previous, current)) continue;
                search.Search(current.Length, current.GetText, CancellationToken.None,
                    out IReadOnlyList<QuerySearchRange> ranges);
                row.ValueMatches = ranges;
                row.ValueMatchesDocument = current;
                changed = true;
            }
            return changed;
        }

        /// <summary>Flattens the per-row ranges into one sequence in display
        /// order.</summary>
        private static List<(DetailRow Row, QuerySearchRange Range)> CollectValueMatches(
            IEnumerable<DetailRow> rows)
        {
            // Order follows the row order and then each row's own range order, which is the order
            // that match navigation steps through.
            var matches = new List<(DetailRow, QuerySearchRange)>();
            foreach (DetailRow row in rows)
                foreach (QuerySearchRange range in row.ValueMatches)
                    matches.Add((row, range));
            return matches;
        }

        private void SearchColumnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys other than Return pass through. Return is marked handled only when the host
            // actually moved to a match.
            if (e.Key != Key.Return) return;
            // Return moves to the next match, Shift+Return to the previous one.
            bool forward = (Keyboard.Modifiers & ModifierKeys.Shift) == 0;
            if (NativeHost.MoveValueMatch(forward))
                e.Handled = true;
        }

        private void CompleteCancelledReload(ReloadSnapshot snapshot)
        {
            // Input is re-enabled only if no newer reload has started; a newer one keeps it
            // disabled until it publishes or is cancelled. Background priority lets queued
            // data-binding work run first.
            if (snapshot.Generation == Interlocked.Read(ref ReloadGeneration))
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => NativeHost.IsInputEnabled = true));
        }

        private void CancelReload(bool markDirty)
        {
            // Invalidate before cancellation so any callback already waiting on
            // the UI Dispatcher cannot publish a replaced/removed detail value.
            CancelJsonTransform();
            CancelFullDocumentLoad();
            // After this increase, any PublishDetailRows already queued on the dispatcher fails
            // its generation check.
            Interlocked.Increment(ref ReloadGeneration);
            lock (ReloadCancellationSync)
            {
                CancellationTokenSource? cancellation = ReloadCancellation;
                ReloadCancellation = null;
                cancellation?.Cancel();
            }
            // Only a panel that had rows is marked dirty, so an empty panel does not rebuild when
            // shown again.
            if (markDirty && SelectedRows?.Count > 0) NeedReload = true;
        }

        private void CompleteReloadCancellation(CancellationTokenSource cancellation)
        {
            lock (ReloadCancellationSync)
            {
                // Clearing the field and disposing inside the same lock means ReloadData and
                // CancelReload, which cancel only what the field holds, never cancel a disposed
                // source.
                if (ReferenceEquals(ReloadCancellation, cancellation)) ReloadCancellation = null;
                cancellation.Dispose();
            }
        }

        // Callbacks from already-replaced controls must never mutate the current
        // source snapshot after selection/page/reload has produced a new value.
        private bool IsCurrentDetailRow(DetailRow source)
        {
            // Both conditions are needed. Example: after CancelReload raises the generation from 7
            // to 8, rows stamped 7 are still displayed but are refused until a new build publishes
            // rows stamped 8.
            return source.Generation == Interlocked.Read(ref ReloadGeneration) &&
                   RowData.Contains(source);
        }

        private PendingLargeEditState? FindLatestPendingLargeEdit(
            IReadOnlyList<RowInterface> rows, RowType type, SQLItem? item)
        {
            for (int index = PendingLargeEdits.Count - 1; index >= 0; index--)
            {
                // Superseded edits are skipped, so only a live edit for the same selection is
                // shown.
                PendingLargeEditState pending = PendingLargeEdits[index];
                if (!pending.Superseded && IsSameSelectionContext(
                    pending.Rows, pending.Type, pending.Item, rows, type, item))
                    return pending;
            }
            return null;
        }

        // Row lists may be fresh wrappers, so compare the rows they hold
        // rather than the list references.
        private static bool IsSameSelectionContext(IReadOnlyList<RowInterface> leftRows,
            RowType leftType, SQLItem? leftItem, IReadOnlyList<RowInterface> rightRows,
            RowType rightType, SQLItem? rightItem)
        {
            // Matching needs the same type, the same item instance and the same row objects in the
            // same order. Example: [a, b] matches a new list [a, b] but not [b, a]. Two empty
            // lists never match.
            if (leftType != rightType || !ReferenceEquals(leftItem, rightItem) ||
                leftRows.Count != rightRows.Count) return false;
            for (int index = 0; index < leftRows.Count; index++)
                if (!ReferenceEquals(leftRows[index], rightRows[index])) return false;
            return leftRows.Count > 0;
        }

        private bool IsCurrentSelection(PendingLargeEditState pending)
        {
            // A null selection is treated as empty, which never matches.
            return IsSameSelectionContext(pending.Rows, pending.Type, pending.Item,
                SelectedRows ?? new(), SelectedRowType, SelectedRowItem);
        }

        private DetailRow? FindCurrentDetailRow(PendingLargeEditState pending)
        {
            if (!IsCurrentSelection(pending)) return null;
            // Finds the row now displayed for the edit's column, built from the same rows. It can
            // be a different object than the one edited if the panel was rebuilt in between.
            return RowData.FirstOrDefault(row => row.ColumnIndex == pending.ColumnIndex &&
                IsSameSelectionContext(pending.Rows, pending.Type, pending.Item,
                    row.SourceRows, row.Type, row.Table));
        }

        private void ReplaceRowData(IEnumerable<DetailRow> rows)
        {
            IReadOnlyList<DetailRow> oldRows = RowData;
            // A list passed in is used as is, without copying; any other sequence is copied once.
            RowData = rows as IReadOnlyList<DetailRow> ?? rows.ToList();
            NativeHost.SetRows(RowData);
            // Dispose previews only of rows that left the displayed set.
            foreach (DetailRow oldRow in oldRows)
            {
                // A thumbnail is kept when its row stays displayed, because the new row set owns
                // it.
                if (oldRow.BinaryPreview is not null && !RowData.Contains(oldRow))
                {
                    oldRow.BinaryPreview.Dispose();
                    oldRow.BinaryPreview = null;
                }
            }
        }

        private (string, string) GetCellValue(string? val, bool isMultiple, ColumnInterface column, string? cons, RowType type)
        {
            // Statistic rows: null shows the NULL placeholder, blank text shows "--", and numeric
            // text in a numeric column is formatted with StringUtils.FormatSize.
            if (type == RowType.ItemStatistic)
            {
                if (val is null)
                    return ("", "NULL");
                if (string.IsNullOrWhiteSpace(val))
                    return ("--", "");
                if (column.IsNumeric() && long.TryParse(val, out long num))
                    return (StringUtils.FormatSize(num), "");
                return (val, "");
            }
            // For other rows the checks run in order: multiple values, then constant, then null. A
            // present value, even the empty string, gets "EMPTY" as its placeholder.
            if (isMultiple)
                return ("", "Multiple values");
            if (cons != null)
                return ("", cons);
            if (val == null)
                return ("", "NULL");
            return (val, "EMPTY");
        }

        public void ClearData()
        {
            // Cancel pending work and release cached documents before the body
            // is cleared.
            CancelReload(false);
            CancelFullDocumentLoad();
            ClearFullDocumentCache();
            NativeHost.CommitEditor();
            DataVersion++;
            SelectedRowItem = null;
            SelectedRows = null;
            Columns = new();
            NeedReload = false;
            NativeHost.IsInputEnabled = true;
            ReplaceRowData(Array.Empty<DetailRow>());
            RightSidebarTutorial.Visibility = Visibility.Visible;
            NativeBodyContainer.Visibility = Visibility.Collapsed;
        }

        public void ReloadFonts()
        {
            // The palette is rebuilt from resources on the next ResolveNativePalette call.
            NativePalette = null;
            NativeHost.RefreshPresentation();
        }

        public void ReloadTheme()
        {
            NativePalette = null;
            NativeHost.RefreshTheme();
        }

        private bool IsBooleanCell(RowType type, string columnName)
        {
            // Only the is_nullable column of structure rows is drawn as a boolean cell.
            return type == RowType.Structure && columnName == "is_nullable";
        }

        internal void NativeCommitField(DetailRow source, string value)
        {
            // The row must be current and the text changed; an unchanged value writes nothing and
            // adds no undo entry.
            if (!IsCurrentDetailRow(source)) return;
            if (value == source.OriginalContent) return;
            var column = Columns.Find(c => c.Index == source.ColumnIndex);
            if (column is null) return;
            // Reject before mutating RowData/native state.
            if (TableContentV4.RefusesReadOnlyConnectionEdit(DatabaseSv)) { NativeHost.SetRows(RowData); return; }
            // The cache entry is keyed by the old string instance, which is replaced below.
            RemoveCachedFullDocument(source.OriginalContent);
            var data = GetQueryTable(source, column);
            if (data.Type == RowType.Unknown)
            {
                Alert.ShowInMain(Localizer.Localized("MelsaVel_not_support_editing_unknown_result"),
                    Localizer.Localized("Error"));
                return;
            }
            // The value is written to the rows and undo stack before the cell's own fields change.
            UpdateColumnValue(value, data.Table, data.Type, column, true);
            source.OriginalContent = value;
            source.TextOrigin = null;
            source.Content = value;
            // Empty text shows EMPTY for string columns and NULL for others, matching how
            // UpdateColumnValue stores it.
            source.PlaceHolder = string.IsNullOrEmpty(value) ? (column.IsString() ? "EMPTY" : "NULL") : "";
            RefreshDisplayPreview(source, column);
            // A value that still needs a full document triggers a full reload, which queues that
            // document; otherwise a redraw is enough.
            if (source.RequiresFullDocument) ReloadData(); else NativeHost.SetRows(RowData);
        }

        private void QueueFullDocuments(ReloadSnapshot snapshot, List<DetailRow> rows)
        {
            // Only regular rows without an Origin, a pending snapshot or a pretty document are
            // candidates. With none, no work or cancellation source is created.
            List<DetailRow> candidates = rows.Where(NeedsFullDocument).ToList();
            if (candidates.Count == 0) return;
            CancellationTokenSource cancellation = new();
            lock (FullDocumentCancellationSync)
            {
                FullDocumentCancellation = cancellation;
            }
            CancellationToken token = cancellation.Token;
            Task.Run<FullDocumentBuildResult>(async () =>
            {
                try
                {
                    // Debounce so quick selection changes do not build a
                    // document for every row passed over.
                    await Task.Delay(FullDocumentBuildDebounceMilliseconds, token)
                        .ConfigureAwait(false);
                    // Cancellation during the delay throws, and the catch below turns it into a
                    // cancelled result without building anything.
                    return BuildFullDocuments(snapshot, candidates, token);
                }
                catch (OperationCanceledException)
                {
                    return new FullDocumentBuildResult { IsCancelled = true };
                }
            }).ContinueWith(task =>
            {
                // Faulted, cancelled and stale builds only dispose their source. Reading Exception
                // marks a fault as observed.
                if (task.IsFaulted)
                {
                    _ = task.Exception;
                    CompleteFullDocumentCancellation(cancellation);
                    return;
                }
                if (task.IsCanceled)
                {
                    CompleteFullDocumentCancellation(cancellation);
                    return;
                }
                if (task.Result.IsCancelled || token.IsCancellationRequested)
                {
                    CompleteFullDocumentCancellation(cancellation);
                    return;
                }
                // Publishing happens on the UI thread, where PublishFullDocuments checks the
                // generation and the installed source again.
                Dispatcher.BeginInvoke(DispatcherPriority.DataBind,
                    new Action(() => PublishFullDocuments(snapshot, cancellation, token, task.Result)));
            }, TaskScheduler.Default);
        }

        private FullDocumentBuildResult BuildFullDocuments(ReloadSnapshot snapshot,
                                                           List<DetailRow> rows,
                                                           CancellationToken token)
        {
            FullDocumentBuildResult result = new();
            try
            {
                foreach (DetailRow row in rows)
                {
                    token.ThrowIfCancellationRequested();
                    // The source identity is checked again when the result is
                    // published, in case an edit replaced the value meanwhile.
                    string source = row.OriginalContent;
                    // The column can be missing from the snapshot, and then the document is built
                    // without pretty formatting.
                    ColumnInterface? column = snapshot.Columns.Find(item => item.Index == row.ColumnIndex);
                    bool pretty = ShouldPrettyFullDocument(snapshot, column, row);
                    RowDetailV3NativeDocument document = RowDetailV3NativeDocument.Create(
                        source, pretty, snapshot.CharactersPerLine, token);
                    int characters = document.Length;
                    result.Rows.Add(new FullDocumentRowResult
                    {
                        Row = row,
                        Source = source,
                        Document = document,
                        Characters = characters,
                        Pretty = document.IsPretty
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled build keeps the partial list but flags it, and the continuation
                // drops the whole result.
                result.IsCancelled = true;
                return result;
            }
            return result;
        }

        private void PublishFullDocuments(ReloadSnapshot snapshot,
                                          CancellationTokenSource cancellation,
                                          CancellationToken token,
                                          FullDocumentBuildResult result)
        {
            // Stale results are dropped when the token is cancelled, a newer reload exists or
            // another load replaced this source.
            if (token.IsCancellationRequested ||
                snapshot.Generation != Interlocked.Read(ref ReloadGeneration) ||
                !ReferenceEquals(cancellation, FullDocumentCancellation))
            {
                CompleteFullDocumentCancellation(cancellation);
                return;
            }
            bool changed = false;
            foreach (FullDocumentRowResult resultRow in result.Rows)
            {
                // A row is skipped if an edit replaced its source string since the build, or if it
                // no longer needs a full document.
                if (!ReferenceEquals(resultRow.Row.OriginalContent, resultRow.Source) ||
                    !NeedsFullDocument(resultRow.Row)) continue;
                resultRow.Row.DisplayDocument = resultRow.Document;
                resultRow.Row.PendingDisplaySnapshot = null;
                resultRow.Row.DisplayContentIsPretty = resultRow.Pretty;
                resultRow.Row.DisplayContentTruncated = false;
                resultRow.Row.RequiresFullDocument = false;
                // More than 42 visual lines forces the cell scrollbar even though the text is no
                // longer truncated.
                if (resultRow.Document.VisualLineCount > 42)
                    resultRow.Row.NeedsCellScrollbar = true;
                // Only pretty documents are kept; StoreCachedFullDocument returns early for raw
                // ones.
                StoreCachedFullDocument(resultRow.Source, resultRow);
                changed = true;
            }
            if (changed)
            {
                // Value matches are refreshed before the host is told, so the redraw shows
                // highlights for the new documents.
                RefreshValueSearch(result.Rows.Select(item => item.Row));
                NativeHost.FullDocumentsPublished();
            }
            CompleteFullDocumentCancellation(cancellation);
        }

        private static bool NeedsFullDocument(DetailRow row)
        {
            // A raw document from BuildDetailRows does not satisfy this; only a pretty document
            // does.
            return row.RowType == DetailRowType.REGULAR && row.RequiresFullDocument &&
                   row.TextOrigin is null && row.PendingDisplaySnapshot is null &&
                   row.DisplayDocument?.IsPretty != true;
        }

        private static bool ShouldPrettyFullDocument(ReloadSnapshot snapshot,
                                                    ColumnInterface? column,
                                                    DetailRow row)
        {
            // The cell's override wins over the global setting, and only string or JSON columns
            // can be pretty.
            return (row.DisplayPrettyOverride ?? snapshot.AutoPrettyJson) &&
                   column is not null && (column.IsString() || column.IsJson());
        }

        private void ApplyCachedFullDocuments(ReloadSnapshot snapshot, List<DetailRow> rows)
        {
            foreach (DetailRow row in rows)
            {
                if (!NeedsFullDocument(row)) continue;
                ColumnInterface? column = snapshot.Columns.Find(item => item.Index == row.ColumnIndex);
                bool pretty = ShouldPrettyFullDocument(snapshot, column, row);
                // A hit needs the same string instance, the same pretty flag and the same line
                // width. A width change after a resize therefore rebuilds instead of reusing.
                if (FullDocumentCache.TryGetValue(row.OriginalContent, out var node) &&
                    node.Value.Pretty == pretty &&
                    node.Value.CharactersPerLine == snapshot.CharactersPerLine)
                {
                    // Moving the node to the front marks it most recently used.
                    FullDocumentCacheLru.Remove(node);
                    FullDocumentCacheLru.AddFirst(node);
                    CachedFullDocument cached = node.Value;
                    row.DisplayDocument = cached.Document;
                    row.DisplayContentIsPretty = cached.Pretty;
                    row.DisplayContentTruncated = false;
                    row.RequiresFullDocument = false;
                    if (cached.Document.VisualLineCount > 42)
                        row.NeedsCellScrollbar = true;
                }
            }
        }

        // Cache pretty documents so returning to a row does not rebuild them;
        // the least recently used entries are evicted past the size limit.
        private void StoreCachedFullDocument(string source, FullDocumentRowResult result)
        {
            // Raw documents are never cached. An existing entry for the same string instance is
            // replaced and its size subtracted first.
            if (!result.Pretty) return;
            if (FullDocumentCache.TryGetValue(source, out var existing))
            {
                FullDocumentCacheCharacters -= existing.Value.Characters;
                FullDocumentCacheLru.Remove(existing);
                FullDocumentCache.Remove(source);
            }
            CachedFullDocument cached = new()
            {
                Source = source,
                Document = result.Document,
                Characters = result.Characters,
                Pretty = result.Pretty,
                CharactersPerLine = result.Document.CharactersPerLine
            };
            var node = FullDocumentCacheLru.AddFirst(cached);
            FullDocumentCache[source] = node;
            FullDocumentCacheCharacters += cached.Characters;
            // Entries are evicted from the back until the total fits, but at least one stays.
            // Example: entries of 40M and 20M characters (40M oldest) plus a new 10M give 70M over
            // the 67,108,864 limit, so the 40M entry goes and 30M remain. A single 80M entry stays
            // alone.
            while (FullDocumentCacheCharacters > FullDocumentCacheMaximumCharacters &&
                   FullDocumentCacheLru.Count > 1)
            {
                var oldest = FullDocumentCacheLru.Last!;
                FullDocumentCacheLru.RemoveLast();
                FullDocumentCache.Remove(oldest.Value.Source);
                FullDocumentCacheCharacters -= oldest.Value.Characters;
            }
        }

        // An edit replaces the value's source identity; drop the document
        // cached for the old source.
        private void RemoveCachedFullDocument(string source)
        {
            // Lookup is by string identity, so a different string with equal text is not removed.
            if (!FullDocumentCache.TryGetValue(source, out var node)) return;
            FullDocumentCache.Remove(source);
            FullDocumentCacheLru.Remove(node);
            FullDocumentCacheCharacters -= node.Value.Characters;
        }

        private void ClearFullDocumentCache()
        {
            FullDocumentCache.Clear();
            FullDocumentCacheLru.Clear();
            FullDocumentCacheCharacters = 0;
        }

        private readonly struct ColumnValueSnapshot
        {
            public ColumnValueSnapshot(string? value, string? constant, bool isMultiple,
                                       bool isCancelled = false, RowDetailV3TextOrigin? origin = null)
            {
                // Value is null for a null cell, for multiple values only when the fast path was
                // cancelled, and whenever Origin carries the text instead.
                Value = value;
                Constant = constant;
                IsMultiple = isMultiple;
                IsCancelled = isCancelled;
                Origin = origin;
            }

            public string? Value { get; }
            public string? Constant { get; }
            public bool IsMultiple { get; }
            public bool IsCancelled { get; }
            public RowDetailV3TextOrigin? Origin { get; }
        }

        private sealed class DetailBuildResult
        {
            public bool IsCancelled { get; set; }
            public List<DetailRow> Rows { get; set; } = new();
        }

        private sealed class FullDocumentBuildResult
        {
            public bool IsCancelled { get; set; }
            public List<FullDocumentRowResult> Rows { get; set; } = new();
        }

        private sealed class FullDocumentRowResult
        {
            public DetailRow Row { get; set; } = null!;
            public string Source { get; set; } = string.Empty;
            public RowDetailV3NativeDocument Document { get; set; } = null!;
            public int Characters { get; set; }
            public bool Pretty { get; set; }
        }

        private sealed class CachedFullDocument
        {
            public string Source { get; set; } = string.Empty;
            public RowDetailV3NativeDocument Document { get; set; } = null!;
            public int Characters { get; set; }
            public bool Pretty { get; set; }
            public int CharactersPerLine { get; set; }
        }

        /// <summary>
        /// Compares strings by identity and hashes with RuntimeHelpers.GetHashCode, which ignores
        /// string content. Example: two separately built strings with the text "x" are two
        /// different keys.
        /// </summary>
        private sealed class ReferenceStringComparer : IEqualityComparer<string>
        {
            public static readonly ReferenceStringComparer Instance = new();
            public bool Equals(string? x, string? y) => ReferenceEquals(x, y);
            public int GetHashCode(string value) => RuntimeHelpers.GetHashCode(value);
        }

        private static bool RequiresFullDocument(string? value,
                                                 RowDetailV3DisplayPreview.Result preview)
        {
            // A null value counts as length 0.
            return RequiresFullDocument(value?.Length ?? 0, preview);
        }

        private static bool RequiresFullDocument(int length,
                                                 RowDetailV3DisplayPreview.Result preview)
        {
            // A truncated preview or a long value needs the full native document.
            return preview.Truncated ||
                   length >= 4096;
        }

        private void CancelFullDocumentLoad()
        {
            lock (FullDocumentCancellationSync)
            {
                // The source is cancelled but not disposed here; CompleteFullDocumentCancellation
                // disposes it when its task finishes.
                CancellationTokenSource? cancellation = FullDocumentCancellation;
                FullDocumentCancellation = null;
                cancellation?.Cancel();
            }
        }

        private void CompleteFullDocumentCancellation(CancellationTokenSource cancellation)
        {
            lock (FullDocumentCancellationSync)
            {
                // The field is cleared only if no newer load replaced it, and this source is
                // disposed either way.
                if (ReferenceEquals(FullDocumentCancellation, cancellation))
                    FullDocumentCancellation = null;
                cancellation.Dispose();
            }
        }

        internal void NativeCommitLargeField(DetailRow source, RowDetailV3LargeTextBuffer.Snapshot snapshot)
        {
            // Stale or unknown cells are ignored before anything changes.
            if (!IsCurrentDetailRow(source)) return;
            var column = Columns.Find(c => c.Index == source.ColumnIndex);
            if (column is null) return;
            // Refuse before the undo snapshot and before setting the pending
            // large text as display/original content. A failed write must not
            // leave a committed-looking native cell behind.
            if (TableContentV4.RefusesReadOnlyConnectionEdit(DatabaseSv)) { ReloadData(); return; }
            // The cache entry for the old string is dropped before the edit replaces it.
            RemoveCachedFullDocument(source.OriginalContent);
            var data = GetQueryTable(source, column);
            if (data.Type == RowType.Unknown)
            {
                Alert.ShowInMain(Localizer.Localized("MelsaVel_not_support_editing_unknown_result"),
                    Localizer.Localized("Error"));
                return;
            }
            // Pin the edit to the rows the cell was built from rather than
            // whatever is selected when the background task completes.
            List<RowInterface> selectedRows = source.SourceRows.Count == 0
                ? SelectedRows?.ToList() ?? new()
                : source.SourceRows.ToList();
            // The item is taken from the current selection, while the rows come from the cell. If
            // the cell has no source rows, the current selection supplies both.
            SQLItem? selectedItem = SelectedRowItem;
            _ = source.Generation;
            // The viewport is clamped to the snapshot. Example: a viewport at 1,500 in a
            // 1,000-character snapshot becomes 1,000, and -5 becomes 0.
            PendingLargeEditState pending = new()
            {
                Sequence = ++LargeEditSequence,
                ColumnIndex = source.ColumnIndex,
                Rows = selectedRows,
                Type = source.Type,
                Item = source.Table ?? selectedItem,
                Snapshot = snapshot,
                ViewportCharacter = Math.Max(0,
                    Math.Min(snapshot.Length, source.DisplayViewportCharacter))
            };
            // Older live edits to the same column in the same selection complete as Superseded
            // now; their callbacks will not write.
            for (int index = PendingLargeEdits.Count - 1; index >= 0; index--)
            {
                PendingLargeEditState older = PendingLargeEdits[index];
                if (older.ColumnIndex == pending.ColumnIndex &&
                    IsSameSelectionContext(older.Rows, older.Type, older.Item,
                        pending.Rows, pending.Type, pending.Item))
                {
                    older.Superseded = true;
                    older.Completion.TrySetResult(RowDetailEditOutcome.Superseded);
                }
            }
            PendingLargeEdits.Add(pending);
            // Show the pending snapshot until the materialized value is saved.
            source.PendingDisplaySnapshot = snapshot;
            // The cell shows the snapshot right away, at the clamped viewport, while the text is
            // materialized.
            source.DisplayViewportCharacter = pending.ViewportCharacter;

            // Materialize runs on the thread pool. Every result, success or failure, is handled on
            // the UI thread.
            Task.Run(snapshot.Materialize)
                .ContinueWith(task =>
                {
                    // A failed or cancelled materialization removes the edit and clears its
                    // snapshot, then reports Canceled or Faulted even if the cleanup throws.
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        _ = task.Exception;
                        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                        {
                            try { ClearFailedLargeEdit(pending, source); }
                            finally
                            {
                                pending.Completion.TrySetResult(task.IsCanceled
                                    ? RowDetailEditOutcome.Canceled
                                    : RowDetailEditOutcome.Faulted);
                            }
                        }));
                        return;
                    }
                    Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                    {
                        try
                        {
                            // An edit superseded while materializing is removed without writing,
                            // so only the newest edit's value reaches the rows.
                            if (pending.Superseded)
                            {
                                PendingLargeEdits.Remove(pending);
                                pending.Completion.TrySetResult(RowDetailEditOutcome.Superseded);
                                return;
                            }
                            string value = task.Result;
                            // The value is written to the pinned rows and item rather than the
                            // current selection, through the override parameters.
                            UpdateColumnValue(value, data.Table, data.Type, column,
                                true, selectedRows, selectedItem, useOverrides: true);
                            ApplyMaterializedLargeEdit(source, value, column,
                                pending.Snapshot, pending.ViewportCharacter);
                            DetailRow? displayedSource = FindCurrentDetailRow(pending);
                            // If the panel was rebuilt in between, the row now displayed for this
                            // cell is updated too.
                            if (displayedSource is not null && !ReferenceEquals(displayedSource, source))
                                ApplyMaterializedLargeEdit(displayedSource, value, column,
                                    pending.Snapshot, pending.ViewportCharacter);
                            // Keep the viewport anchor across the reload of the
                            // current selection.
                            if (IsCurrentSelection(pending))
                            {
                                // The reload that follows restores the scroll position through
                                // this request; an edit on a no-longer-current selection triggers
                                // no reload.
                                PendingViewportRestore = new PendingViewportRestoreState
                                {
                                    ColumnIndex = pending.ColumnIndex,
                                    ViewportCharacter = pending.ViewportCharacter,
                                    Type = pending.Type,
                                    Item = pending.Item,
                                    Rows = pending.Rows
                                };
                                ReloadData();
                            }
                            // The edit is removed only after the write, so FinishPendingEditsAsync
                            // keeps waiting until this point.
                            PendingLargeEdits.Remove(pending);
                            pending.Completion.TrySetResult(RowDetailEditOutcome.Completed);
                        }
                        catch
                        {
                            // Do not leave the pending-edit barrier waiting if
                            // a synchronous update step faults.
                            try { ClearFailedLargeEdit(pending, source); }
                            catch (Exception cleanup)
                            {
                                AppDelegate.LogFile(
                                    $"Row Detail cleanup failed: {cleanup.GetType().Name}\n" +
                                    cleanup.StackTrace);
                            }
                            finally { pending.Completion.TrySetResult(RowDetailEditOutcome.Faulted); }
                            // The exception is re-thrown after cleanup and after the edit
                            // completes as Faulted, so waiters are released before it propagates.
                            throw;
                        }
                    }));
                }, TaskScheduler.Default);
        }

        private void ClearFailedLargeEdit(PendingLargeEditState pending, DetailRow source)
        {
            // The display is reloaded only if the displayed row still shows this edit's snapshot;
            // a newer edit's snapshot is left alone.
            PendingLargeEdits.Remove(pending);
            DetailRow? displayedSource = FindCurrentDetailRow(pending);
            bool sameCell = displayedSource is not null &&
                ReferenceEquals(displayedSource.PendingDisplaySnapshot, pending.Snapshot);
            if (ReferenceEquals(source.PendingDisplaySnapshot, pending.Snapshot))
                source.PendingDisplaySnapshot = null;
            if (sameCell)
            {
                displayedSource!.PendingDisplaySnapshot = null;
                ReloadData();
            }
        }

        private static void ApplyMaterializedLargeEdit(DetailRow row, string value,
            ColumnInterface column, RowDetailV3LargeTextBuffer.Snapshot displaySnapshot,
            int viewportCharacter)
        {
            // RefreshDisplayPreview resets the document state first. If the value still needs a
            // full document, the edit's snapshot stays visible until the reload builds it, with
            // the viewport clamped again.
            row.OriginalContent = value;
            row.TextOrigin = null;
            row.Content = value;
            row.PlaceHolder = string.IsNullOrEmpty(value)
                ? (column.IsString() ? "EMPTY" : "NULL")
                : "";
            RefreshDisplayPreview(row, column);
            if (!row.RequiresFullDocument) return;
            row.PendingDisplaySnapshot = displaySnapshot;
            row.DisplayViewportCharacter =
                Math.Max(0, Math.Min(displaySnapshot.Length, viewportCharacter));
        }

        private static void RefreshDisplayPreview(DetailRow source, ColumnInterface column)
        {
            // This runs synchronously on the UI thread without cancellation, using the global
            // AutoPrettyJson setting unless the cell has an override.
            ResetFullDocumentState(source);
            RowDetailV3DisplayPreview.Result preview = RowDetailV3DisplayPreview.Create(
                source.Content ?? "",
                (source.DisplayPrettyOverride ?? AppDelegate.AppSetting.IsEnabledAutoPrettyJson) &&
                    (column.IsString() || column.IsJson()),
                CancellationToken.None);
            source.DisplayContent = preview.Text;
            source.DisplayContentTruncated = preview.Truncated;
            source.DisplayContentIsPretty = preview.Pretty;
            source.NeedsCellScrollbar = preview.Truncated;
            // A value that needs a full document gets a raw one immediately. RequiresFullDocument
            // stays true only for a pretty preview under 262144 characters, which the next reload
            // turns into a pretty document.
            if (RequiresFullDocument(source.Content ?? "", preview))
            {
                source.DisplayDocument = RowDetailV3NativeDocument.CreateRaw(
                    source.Content ?? "", source.DisplayDocument?.CharactersPerLine ?? 80);
                source.RequiresFullDocument = preview.Pretty &&
                    (source.Content?.Length ?? 0) < 262144;
            }
            else source.RequiresFullDocument = false;
        }

        private static void ResetFullDocumentState(DetailRow source)
        {
            // All document and viewport state is cleared, so the cell draws from its preview text
            // until a new document exists.
            source.DisplayDocument = null;
            source.PendingDisplaySnapshot = null;
            source.RequiresFullDocument = false;
            source.NeedsCellScrollbar = false;
            source.DisplayViewportCharacter = 0;
        }

        internal void NativeShowFieldMenu(DetailRow source, bool choicesOnly = false)
        {
            // Menu items are chosen by cell kind. choicesOnly limits the menu to value choices and
            // leaves out EMPTY, PRETTY/MINIFY, NOW() and file items.
            if (!IsCurrentDetailRow(source)) return;
            var column = Columns.Find(c => c.Index == source.ColumnIndex);
            if (column is null) return;
            var data = GetQueryTable(source, column);
            if (data.Type == RowType.Unknown)
            {
                // Results of unknown origin cannot be edited; tell the user why.
                Alert.ShowInMain(Localizer.Localized("MelsaVel_not_support_editing_unknown_result"),
                    Localizer.Localized("Error"));
                return;
            }
            ContextMenu menu = new()
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
            };

            void AddTitle(string title)
            {
                MenuItem item = new()
                {
                    Header = title
                };
                // Each item passes its own title as the action, so the item's text is also the
                // value or command applied.
                item.Click += (_, _) => NativeApplyMenuValue(source, column, data, title);
                menu.Items.Add(item);
            }
            void AddSeparator()
            {
                // A separator is never added first or directly after another separator.
                if (menu.Items.Count > 0 && menu.Items[menu.Items.Count - 1] is not Separator)
                    menu.Items.Add(new Separator());
            }

            if (source.IsBinary)
            {
                AddBinaryFileItems(menu, source, column, data);
                AddSeparator();
                AddTitle("NULL");
                AddTitle("DEFAULT");
                menu.IsOpen = true;
                return;
            }

            // Boolean cells offer YES and NO. Enumerated types offer their defined values, plus
            // the current content if it is not among them, then NULL and DEFAULT.
            if (source.RowType == DetailRowType.BOOLEAN)
            {
                AddTitle("YES");
                AddTitle("NO");
            }
            else if (source.DatabaseType?.Define.Count > 0)
            {
                bool foundContent = false;
                foreach (var definedValue in source.DatabaseType.Define)
                {
                    string? title = definedValue?.ToString();
                    if (title == null) continue;
                    AddTitle(title);
                    foundContent = foundContent || title == source.Content;
                }
                if (!string.IsNullOrEmpty(source.Content) && !foundContent)
                    AddTitle(source.Content!);
                AddSeparator();
                AddTitle("NULL");
                AddTitle("DEFAULT");
            }
            else if (column.Type != DataType.SL_boolean && column.IsBool())
            {
                AddTitle("TRUE");
                AddTitle("FALSE");
                AddSeparator();
                AddTitle("NULL");
                AddTitle("DEFAULT");
            }
            else
            {
                AddTitle("NULL");
                AddTitle("DEFAULT");

                if (!choicesOnly && (column.IsString() || column.Type == DataType.SL_boolean))
                {
                    AddSeparator();
                    AddTitle("EMPTY");
                }
                if (!choicesOnly && (column.IsString() || column.IsJson() || column.Type == DataType.SL_boolean))
                {
                    AddSeparator();
                    AddTitle("PRETTY");
                    AddTitle("MINIFY");
                }

                if (!choicesOnly && column.IsMoment())
                {
                    AddSeparator();
                    AddTitle("NOW()");
                }
                if (!choicesOnly && BinaryCellData.IsMySqlBinaryColumn(column))
                {
                    AddSeparator();
                    AddBinaryFileItems(menu, source, column, data);
                }
                else if (!choicesOnly && column.Type == DataType.SL_boolean)
                {
                    AddSeparator();
                    AddFileItem(menu, source, column, data);
                }
            }

            menu.IsOpen = true;
        }

        // Save the cell's bytes to a file, or load a file into the selected rows.
        private void AddBinaryFileItems(ContextMenu menu, DetailRow source,
            ColumnInterface column, QueryTable data)
        {
            // Save is enabled only for a single selected row whose cell can be read. The bytes are
            // read when the item is clicked, not when the menu opens.
            var rows = SelectedRows ?? new List<RowInterface>();
            MenuItem saveItem = new()
            {
                Header = Localizer.Localized("Save_as_dots"),
                IsEnabled = rows.Count == 1 &&
                    BinaryCellData.TryGetHead(rows[0], column, 0, out _, out _, out _)
            };
            saveItem.Click += (_, _) =>
            {
                byte[]? value = BinaryCellData.GetBytes(rows[0], column);
                if (value != null) BinaryFileActions.Save(Window.GetWindow(this),
                    column.Name, value);
            };
            menu.Items.Add(saveItem);
            AddFileItem(menu, source, column, data);
        }

        private void AddFileItem(ContextMenu menu, DetailRow source, ColumnInterface column, QueryTable data)
        {
            var rows = SelectedRows ?? new List<RowInterface>();
            // Adding a file needs a resolved table, at least one selected row, and data or view
            // rows.
            MenuItem fileItem = new()
            {
                Header = Localizer.Localized("Add_a_file_dots"),
                IsEnabled = data.Table != null && rows.Count > 0 &&
                    (data.Type == RowType.Data || data.Type == RowType.View)
            };
            fileItem.Click += (_, _) => NativeAddBinaryFile(source, column, data);
            menu.Items.Add(fileItem);
        }

        private void NativeAddBinaryFile(DetailRow source, ColumnInterface column, QueryTable data)
        {
            // The row must be current and the connection editable before the file dialog opens.
            if (!IsCurrentDetailRow(source)) return;
            if (TableContentV4.RefusesReadOnlyConnectionEdit(DatabaseSv)) return;
            if (data.Table is not { } table || BinaryFileActions.Open(Window.GetWindow(this))
                is not { } value) return;
            var rows = SelectedRows ?? new List<RowInterface>();
            if (rows.Count == 0) return;
            SQLDriver driver = DatabaseSv?.database?.Driver() ?? SQLDriver.Unknown;
            EncodedBinary encoded;
            try
            {
                // Only an out-of-memory failure during encoding is reported to the user.
                encoded = BinaryCellData.Encode(column, value, driver);
            }
            catch (OutOfMemoryException)
            {
                Alert.ShowInMain(string.Format(Localizer.Localized("Binary_file_open_failed"),
                    "Out of memory"), Localizer.Localized("Error"));
                return;
            }
            // The undo entry is recorded before the encoded value is applied to each selected row.
            DatabaseSv?.AddUndoStack(table, data.Type, rows, column, new List<int>(),
                ActionType.Modified);
            foreach (RowInterface row in rows) encoded.ApplyTo(row, column.Index);
            table.AddUpdateRows(rows, data.Type);
            RowDetailValueChanged?.Invoke(data.Type, table, column, rows);
            ReloadData();
        }

        // Keep menu actions bound to the cell they were opened on rather than
        // whichever cell happens to be selected later.
        private void NativeApplyMenuValue(DetailRow source,
                                         ColumnInterface column,
                                         QueryTable data,
                                         string action)
        {
            // The row must be current and the connection editable before any action runs.
            if (!IsCurrentDetailRow(source)) return;
            if (TableContentV4.RefusesReadOnlyConnectionEdit(DatabaseSv)) return;
            if (action == "PRETTY" || action == "MINIFY")
            {
                // PRETTY and MINIFY run asynchronously and return before the redraw below.
                BeginJsonTransform(source, column, data, action == "PRETTY");
                return;
            }
            else if (action == "EMPTY")
            {
                UpdateColumnValue("", data.Table, data.Type, column, true);
                source.OriginalContent = "";
                source.TextOrigin = null;
                source.Content = "";
                source.DisplayContent = "";
                source.DisplayContentTruncated = false;
                source.DisplayContentIsPretty = false;
                source.PlaceHolder = "EMPTY";
                ResetFullDocumentState(source);
            }
            else if (action == "DEFAULT" || action == "NULL" || action == "NOW()" || action == "CURRENT_TIMESTAMP")
            {
                // NULL, DEFAULT, NOW() and CURRENT_TIMESTAMP are stored as constants through
                // SetConstant.
                SetConstant(source, column, data, action);
            }
            else
            {
                // Any other title, such as YES, NO, TRUE, FALSE or an enumerated value, is passed
                // as text to UpdateColumnValue, which maps TRUE and FALSE for boolean columns.
                UpdateColumnValue(action, data.Table, data.Type, column, true);
                source.OriginalContent = action;
                source.Content = action;
                RefreshDisplayPreview(source, column);
                source.PlaceHolder = "";
            }
            // Cells needing a full document or showing a file are rebuilt; others only redraw.
            if (source.RequiresFullDocument || source.IsBinary) ReloadData(); else NativeHost.SetRows(RowData);
        }

        private void BeginJsonTransform(DetailRow source, ColumnInterface column,
                                        QueryTable data, bool pretty)
        {
            // Only one transform runs at a time; starting one cancels and disposes the previous
            // source.
            if (!IsCurrentDetailRow(source)) return;
            // Keep the operation cancellable during large parse/stringify
            // work. Never mutate if the user switches cells first.
            var cancellation = new CancellationTokenSource();
            lock (JsonTransformCancellationSync)
            {
                JsonTransformCancellation?.Cancel();
                JsonTransformCancellation?.Dispose();
                JsonTransformCancellation = cancellation;
            }
            CancellationToken token = cancellation.Token;
            _ = source.Generation;
            // The text is taken, in order of preference, from the pending large-edit snapshot, the
            // Origin field or Content, captured now so later changes to the row do not affect the
            // work.
            var origin = source.TextOrigin;
            var pending = source.PendingDisplaySnapshot;
            int charactersPerLine = NativeHost.EstimatedCharactersPerLine;
            Task.Run(() =>
                {
                    try
                    {
                        string sourceText = pending is null
                            ? origin is null ? source.Content ?? "" : origin.Materialize()
                            : pending.Materialize();
                        return BuildJsonTransform(sourceText, pretty, charactersPerLine, token);
                    }
                    catch (OperationCanceledException) { return null; }
                })
                .ContinueWith(task =>
                {
                    // A cancelled or faulted transform only releases its source.
                    if (task.IsCanceled || token.IsCancellationRequested)
                    {
                        CompleteJsonTransform(cancellation);
                        return;
                    }
                    if (task.IsFaulted)
                    {
                        _ = task.Exception;
                        CompleteJsonTransform(cancellation);
                        return;
                    }
                    Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                    {
                        // Nothing changes if the transform was cancelled, the cell was replaced,
                        // or the transform returned null.
                        if (!token.IsCancellationRequested && IsCurrentDetailRow(source))
                        {
                            var transformed = task.Result;
                            if (transformed is not null)
                            {
                                // The old length is read before the fields change so the viewport
                                // can be remapped in proportion.
                                int oldLength = CurrentDisplayLength(source);
                                int viewportCharacter = source.DisplayViewportCharacter;
                                RemoveCachedFullDocument(source.OriginalContent);
                                // The rows and undo stack are written only when the text changed;
                                // the cell's display updates either way.
                                if (transformed.ContentChanged)
                                    UpdateColumnValue(transformed.Json, data.Table, data.Type, column, true);
                                source.OriginalContent = transformed.Json;
                                source.TextOrigin = null;
                                source.Content = transformed.Json;
                                source.DisplayContent = transformed.Preview.Text;
                                source.DisplayContentTruncated = transformed.Preview.Truncated;
                                source.DisplayContentIsPretty = transformed.Preview.Pretty;
                                source.NeedsCellScrollbar = transformed.Preview.Truncated ||
                                    (transformed.Document?.VisualLineCount ?? 0) > 42;
                                source.DisplayPrettyOverride = pretty;
                                source.PendingDisplaySnapshot = null;
                                source.DisplayDocument = transformed.Document;
                                source.RequiresFullDocument = false;
                                source.DisplayViewportCharacter = RemapViewportCharacter(
                                    viewportCharacter, oldLength, CurrentDisplayLength(source));
                                // The override keeps this format for the cell across the following
                                // rebuilds.
                                DisplayFormatOverride = new DisplayFormatOverrideState
                                {
                                    ColumnIndex = source.ColumnIndex,
                                    Type = source.Type,
                                    Item = source.Table,
                                    Rows = source.SourceRows,
                                    Content = transformed.Json,
                                    Pretty = pretty
                                };
                                // A pretty document is cached under the new string instance so a
                                // rebuild can reuse it.
                                if (transformed.Document != null)
                                    StoreCachedFullDocument(transformed.Json, new FullDocumentRowResult
                                    {
                                        Row = source,
                                        Source = transformed.Json,
                                        Document = transformed.Document,
                                        Characters = transformed.Document.Length,
                                        Pretty = transformed.Document.IsPretty
                                    });
                                NativeHost.SetRows(RowData);
                            }
                        }
                        CompleteJsonTransform(cancellation);
                    }));
                }, TaskScheduler.Default);
        }

        private static JsonTransformBuildResult? BuildJsonTransform(
            string text, bool pretty, int charactersPerLine, CancellationToken token)
        {
            string? transformed = RowDetailV3JsonTransform.Transform(text, pretty, token);
            if (transformed == null) return null;
            // MINIFY of an already minified value must not enter the edit
            // pipeline merely because the display transform completed.
            bool contentChanged = !string.Equals(text, transformed, StringComparison.Ordinal);
            string json = contentChanged ? transformed : text;
            var preview = RowDetailV3DisplayPreview.Create(transformed, pretty, token);
            bool fullDocument = RequiresFullDocument(transformed, preview);
            return new JsonTransformBuildResult
            {
                Json = json,
                ContentChanged = contentChanged,
                Preview = preview,
                Document = fullDocument
                    ? RowDetailV3NativeDocument.Create(transformed, pretty, charactersPerLine, token)
                    : null
            };
        }

        private sealed class JsonTransformBuildResult
        {
            public string Json { get; set; } = string.Empty;
            public bool ContentChanged { get; set; }
            public RowDetailV3DisplayPreview.Result Preview { get; set; }
            public RowDetailV3NativeDocument? Document { get; set; }
        }

        private static int CurrentDisplayLength(DetailRow source)
        {
            var pending = source.PendingDisplaySnapshot;
            // The length comes from the pending snapshot, then the document, then the preview
            // text.
            return pending is not null
                ? pending.Length
                : source.DisplayDocument?.Length ?? source.DisplayContent.Length;
        }

        private static int RemapViewportCharacter(int character, int oldLength, int newLength)
        {
            // Any non-positive input gives 0. Example: character 250 of 1,000 is fraction 0.25,
            // which maps to 400 in a 1,600-character text. A character beyond the old length maps
            // to the new end.
            if (character <= 0 || oldLength <= 0 || newLength <= 0) return 0;
            double fraction = Math.Min(1, character / (double)oldLength);
            return Math.Max(0, Math.Min(newLength, (int)Math.Round(fraction * newLength)));
        }

        private void CancelJsonTransform()
        {
            lock (JsonTransformCancellationSync)
            {
                // Unlike the reload and full-document sources, this one is disposed as soon as it
                // is cancelled.
                CancellationTokenSource? cancellation = JsonTransformCancellation;
                JsonTransformCancellation = null;
                cancellation?.Cancel();
                cancellation?.Dispose();
            }
        }

        private void CompleteJsonTransform(CancellationTokenSource cancellation)
        {
            lock (JsonTransformCancellationSync)
            {
                // The field is cleared only if no newer transform replaced it.
                if (ReferenceEquals(JsonTransformCancellation, cancellation))
                    JsonTransformCancellation = null;
                cancellation.Dispose();
            }
        }

        private void SetConstant(DetailRow source, ColumnInterface column, QueryTable data, string constant)
        {
            // Structure rows refuse ordinal_position constants when the driver cannot move
            // columns.
            if (column.Name == "ordinal_position")
            {
                if (data.Type == RowType.Structure &&
                    DatabaseSv?.database?.AllowAlterColumnPosition != true)
                {
                    Alert.ShowInMain("This driver does not support changing column position",
                        "Error");
                    return;
                }
            }
            // Constants apply to the current selection. Overview rows get no undo entry.
            List<RowInterface> rows = SelectedRows ?? new();
            if (data.Type != RowType.Overview && data.Table != null)
                DatabaseSv?.AddUndoStack(data.Table, data.Type, rows, column, new List<int>(), ActionType.Modified);
            foreach (RowInterface row in rows)
            {
                // For MGDatabase, NULL is stored as a real null rather than a constant.
                if (DatabaseSv?.database is MGDatabase && string.Equals(constant, "NULL", StringComparison.OrdinalIgnoreCase))
                    row.Update(null, column.Index);
                else
                    row.UpdateConstant(constant, column.Index);
                // On an overview comment, the item's comment is cleared when the item can be
                // found; otherwise the row is queued as an update.
                if (data.Type == RowType.Overview && column.Name == "comment")
                {
                    var item = ResolveOverviewItem(row);
                    if (item != null)
                        item.UpdateComment("");
                    else
                        data.Table?.AddUpdateRow(data.Type, row);
                }
                else
                    data.Table?.AddUpdateRow(data.Type, row);
            }
            // Constant selection replaces the value with empty text immediately.
            source.OriginalContent = "";
            // The placeholder shows the constant's name, and the document state is reset so the
            // cell draws the placeholder.
            source.TextOrigin = null;
            source.Content = "";
            source.DisplayContent = "";
            source.DisplayContentTruncated = false;
            source.DisplayContentIsPretty = false;
            source.PlaceHolder = constant;
            ResetFullDocumentState(source);
            RowDetailValueChanged?.Invoke(data.Type, data.Table, column, rows);
        }

        private void UpdateColumnValue(string? value, SQLItem? table, RowType type, ColumnInterface column, bool selection,
                                       List<RowInterface>? selectedRowsOverride = null,
                                       SQLItem? selectedItemOverride = null,
                                       bool useOverrides = false)
        {
            var selectedItem = useOverrides ? selectedItemOverride : SelectedRowItem;
            string? val = value;
            // Empty text becomes null for non-string columns. Example: "" on an integer column is
            // stored as null, while on a string column it stays "".
            if (string.IsNullOrEmpty(val) && !column.IsString()) val = null;
            // Changing ordinal_position is refused for views and materialized views.
            if (column.Name == "ordinal_position" && type == RowType.Structure && selectedItem != null)
            {
                if (selectedItem.Type == "view" || selectedItem.Type == "materializedview")
                {
                    Alert.ShowInMain(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"),
                        Localizer.Localized("Error"));
                    return;
                }
            }
            // The overrides apply only when useOverrides is true, which lets a large edit write to
            // the rows it was pinned to.
            var selectedRows = (!useOverrides ? SelectedRows : selectedRowsOverride) ?? new();
            if (type != RowType.Overview && table != null)
                DatabaseSv?.AddUndoStack(table, type, selectedRows, column, new List<int>(), ActionType.Modified);
            int detailRank = 0;
            // A single-row structure change of ordinal_position to a whole number moves the column
            // with ApplyStructureColumnDisplayRank instead of writing the text.
            bool dragRank = column.Name == "ordinal_position" && type == RowType.Structure &&
                selectedItem != null && selectedRows.Count == 1 && int.TryParse(val?.Trim() ?? "",
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out detailRank);
            // Each selected row holds its own snapshot of the column, mutate them in place so multi-selected cells mirror a single edit.
            foreach (RowInterface row in selectedRows)
            {
                // Each selected row is updated in place, so all of them show the same value.
                if (dragRank)
                    selectedItem!.ApplyStructureColumnDisplayRank(row, detailRank, false);
                else if (val == null)
                    row.Update(null, column.Index);
                else
                {
                    // Keyword matching ignores case for NULL, DEFAULT, NOW() and
                    // CURRENT_TIMESTAMP, but TRUE and FALSE must be upper case. Those become
                    // "1"/"0" for SL_boolean and "t"/"f" for other boolean columns.
                    if (string.Equals(val, "NULL", StringComparison.OrdinalIgnoreCase))
                        row.Update(null, column.Index);
                    else if (string.Equals(val, "DEFAULT", StringComparison.OrdinalIgnoreCase))
                        row.UpdateConstant(val, column.Index);
                    else if (column.IsMoment() && (string.Equals(val, "CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(val, "NOW()", StringComparison.OrdinalIgnoreCase)))
                        row.UpdateConstant(val, column.Index);
                    else if (column.IsBool() && val == "TRUE")
                        row.Update(column.Type == DataType.SL_boolean ? "1" : "t", column.Index);
                    else if (column.IsBool() && val == "FALSE")
                        row.Update(column.Type == DataType.SL_boolean ? "0" : "f", column.Index);
                    else
                    {
                        row.Update(val, column.Index);
                    }

                    // Overview comment edits also update the matching item's comment.
                    if (type == RowType.Overview && column.Name == "comment")
                    {
                        SQLItem? item = ResolveOverviewItem(row);
                        if (item != null)
                            item.UpdateComment(val);
                    }
                }
            }
            // Rows are queued as updates after all of them are changed.
            table?.AddUpdateRows(selectedRows, type);
            // For an ordinal_position change that is not a single-row move, AfterColumn is set
            // from the cached structure.
            if (column.Name == "ordinal_position" && type == RowType.Structure && selectedItem != null &&
                int.TryParse(val?.Trim() ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out detailRank) && !dragRank)
            {
                try
                {
                    // Example: for positions 1 to 4 on columns a, b, c and d and a new value of 3,
                    // the columns below 3 sorted by position end with b, so AfterColumn becomes
                    // "b". With no lower column it becomes "".
                    var previousColumns = selectedItem.CachedStructure
                        .ToList()
                        .FindAll(o => o.LastRaw(column.Index) != null &&
                            int.Parse(o.LastRaw(column.Index)!) < detailRank);
                    previousColumns.Sort((lhs, rhs) =>
                    {
                        string? l, r;
                        if ((l = lhs.LastRaw(column.Index)) != null && (r = rhs.LastRaw(column.Index)) != null)
                        {
                            int leftValue = int.Parse(l);
                            int rightValue = int.Parse(r);
                            return leftValue.CompareTo(rightValue);
                        }
                        return -1;
                    });
                    var afterCol = previousColumns.LastOrDefault();
                    if (afterCol != null)
                        selectedRows.ForEach(r => r.AfterColumn = afterCol.LastRaw("column_name"));
                    else
                        selectedRows.ForEach(r => r.AfterColumn = "");
                }
                catch
                {
                    // If a cached position fails to parse, AfterColumn is set to null.
                    selectedRows.ForEach(r => r.AfterColumn = null);
                }
            }
            RowDetailValueChanged?.Invoke(type, table, column, selectedRows);
        }

        private void SearchForColumn(object sender, TextChangedEventArgs e)
        {
            // Each keystroke rebuilds, and ReloadData cancels the build started by the previous
            // keystroke.
            ReloadData();
            SearchColumnTextBox.Focus();
        }

        private SQLItem? ResolveOverviewItem(RowInterface row)
        {
            // Finds a table by the row's name. Schema is compared only when the row has one, and a
            // null item schema counts as "".
            if (DatabaseSv is null) return null;
            string? itemName = row.Raw("name");
            if (itemName == null) return null;
            string? schema = row.Raw("schema");
            return DatabaseSv.Tables.Find(item => item.Name == itemName &&
                (schema == null || (item.Schema ?? "") == schema));
        }

        private void SearchMenuClick(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, so its check marks follow the current settings.
            ContextMenu menu = new();
            MenuItem strategyItem = new() { Header = Localizer.Localized("Menu_Matching_strategy") };
            bool containsStrategy = RegexFilter.IsContainsSearchStrategy(AppDelegate.AppSetting.SearchMatchingStategy);
            MenuItem fuzzyItem = new()
            {
                Header = Localizer.Localized("Menu_Fuzzy_default"),
                IsChecked = !containsStrategy
            };
            MenuItem containsItem = new()
            {
                Header = Localizer.Localized("Menu_Contains"),
                IsChecked = containsStrategy
            };
            strategyItem.Items.Add(fuzzyItem);
            strategyItem.Items.Add(containsItem);
            menu.Items.Add(strategyItem);
            MenuItem assistantItem = new()
            {
                Header = Localizer.Localized("Menu_Enable_LLM_Chat"),
                IsChecked = !AppDelegate.AppSetting.IsDisableAssistantTab
            };
            menu.Items.Add(assistantItem);
            menu.Items.Add(new Separator());
            MenuItem prettyItem = new()
            {
                Header = Localizer.Localized("Menu_Auto_Pretty_Json"),
                IsChecked = AppDelegate.AppSetting.IsEnabledAutoPrettyJson
            };
            menu.Items.Add(prettyItem);
            fuzzyItem.Click += (_, _) =>
            {
                // Picking the strategy already in use does nothing. Otherwise the setting is saved
                // and the filter re-run.
                if (AppDelegate.AppSetting.SearchMatchingStategy == "fuzzy") return;
                AppDelegate.AppSetting.SearchMatchingStategy = "fuzzy";
                AppDelegate.AppSetting.Save();
                ReloadData();
            };
            containsItem.Click += (_, _) =>
            {
                if (AppDelegate.AppSetting.SearchMatchingStategy == "contains") return;
                AppDelegate.AppSetting.SearchMatchingStategy = "contains";
                AppDelegate.AppSetting.Save();
                ReloadData();
            };
            // These toggles flip their own check mark, because the menu is not rebuilt after a
            // click.
            assistantItem.Click += (clicked, _) =>
            {
                if (clicked is not MenuItem item) return;
                bool enabled = !item.IsChecked;
                item.IsChecked = enabled;
                AppDelegate.AppSetting.IsDisableAssistantTab = !enabled;
                AppDelegate.AppSetting.Save();
                PreferencesWindow.NotifyAssistantTabChanged();
            };
            prettyItem.Click += (clicked, _) =>
            {
                if (clicked is not MenuItem item) return;
                bool enabled = !item.IsChecked;
                item.IsChecked = enabled;
                AppDelegate.AppSetting.IsEnabledAutoPrettyJson = enabled;
                AppDelegate.AppSetting.Save();
                ReloadData();
            };
            menu.IsOpen = true;
        }

        private QueryTable GetQueryTable(DetailRow source, ColumnInterface? column)
        {
            // Metadata row types edit their own item. Other rows ask DatabaseSv for the table
            // behind the column, and fall back to the cell's table.
            switch (source.Type)
            {
                case RowType.Structure:
                case RowType.Index:
                case RowType.Overview:
                case RowType.Trigger:
                case RowType.ItemStatistic:
                case RowType.Check:
                    return new QueryTable(source.Table, source.Type);
                default:
                    if (column != null)
                    {
                        QueryTable? queryTable = DatabaseSv?.GetQueryTable(column);
                        if (queryTable != null && queryTable.Table != null) return queryTable;
                    }
                    return new QueryTable(source.Table, source.Type);
            }
        }

        internal RowDetailNativePalette ResolveNativePalette()
        {
            // The palette is cached until ReloadFonts or ReloadTheme clears it.
            if (NativePalette != null) return NativePalette;
            NativePalette = new(
                ResourceColor("AppSidebarPaneBackgroundBrush", System.Drawing.Color.FromArgb(32, 32, 32)),
                ResourceColor("AppContentBackgroundBrush", System.Drawing.Color.FromArgb(30, 30, 30)),
                ResourceColor("TextBoxBorder", System.Drawing.Color.FromArgb(72, 72, 72)),
                ResourceColor(SystemColors.ActiveBorderBrush,
                    System.Drawing.Color.FromArgb(0, 187, 249)),
                ResourceColor(SystemColors.ActiveBorderBrush,
                    System.Drawing.Color.FromArgb(0, 187, 249)),
                ThemeResourceColor(ColorKeys.GridRowDetailText,
                    "DataForegroundColorBrush", System.Drawing.Color.White),
                ResourceColor("SecondaryTextBrush", System.Drawing.Color.Gray),
                ThemeResourceColor(ColorKeys.GridPlaceholderText,
                    "GridPlaceholderTextBrush", System.Drawing.Color.Gray),
                ResourceColor("AppControlActionHoverBackgroundBrush", System.Drawing.Color.FromArgb(56, 56, 56)),
                ResourceColor("OverlayScrollBarTrackBrush", System.Drawing.Color.FromArgb(18, 255, 255, 255)),
                ResourceColor("OverlayScrollBarThumbBrush", System.Drawing.Color.FromArgb(158, 255, 255, 255)),
                ResourceColor("OverlayScrollBarThumbBrush", System.Drawing.Color.FromArgb(158, 255, 255, 255)));
            return NativePalette;
        }

        private System.Drawing.Color ResourceColor(object key, System.Drawing.Color fallback)
        {
            // A missing resource or a non-solid brush gives the fallback color.
            return BrushColor(TryFindResource(key) as Brush, fallback);
        }

        // Theme colors come from the application theme, falling back to the
        // named resource and then to the given color.
        private System.Drawing.Color ThemeResourceColor(ColorKeys key,
            string fallbackResource, System.Drawing.Color fallback)
        {
            // The named resource, or the fallback color, is the brush used when the theme has no
            // entry for the key.
            var fallbackBrush = TryFindResource(fallbackResource) as Brush
                ?? new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                    fallback.A, fallback.R, fallback.G, fallback.B));
            return BrushColor(TPApplicationTheme.GetBrushOrFallback(key, fallbackBrush),
                fallback);
        }

        private static System.Drawing.Color BrushColor(Brush? value, System.Drawing.Color fallback)
        {
            // Only solid brushes convert; gradients and other brushes give the fallback.
            if (value is SolidColorBrush brush)
            {
                System.Windows.Media.Color color = brush.Color;
                return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            }
            return fallback;
        }

        internal async Task<RowDetailEditOutcome> FinishPendingEditsAsync()
        {
            // The barrier is read before the editor commits, so a reset that happens during the
            // wait is still noticed.
            var barrier = LargeEditBarrierVersion;
            CommitEditingValue();
            while (true)
            {
                if (barrier != LargeEditBarrierVersion) return LargeEditBarrierAbort;
                // Each pass waits for all live edits. The first non-Completed outcome among edits
                // still not superseded is returned. Example: with two edits, one Faulted, the
                // result is Faulted. Superseded edits are ignored.
                var pending = PendingLargeEdits.Where(edit => !edit.Superseded).ToArray();
                if (pending.Length == 0) return RowDetailEditOutcome.Completed;
                // The completion tasks only ever receive results, so this await does not throw.
                var outcomes = await Task.WhenAll(pending.Select(edit => edit.Completion.Task));
                // Saving preserves a waiting commit, but reset/replace raises
                // the barrier version and aborts it rather than succeeding early.
                if (barrier != LargeEditBarrierVersion) return LargeEditBarrierAbort;
                for (int index = 0; index < outcomes.Length; index++)
                    if (!pending[index].Superseded && outcomes[index] != RowDetailEditOutcome.Completed)
                        return outcomes[index];
                // Loop again for large edits created while waiting.
            }
        }

        private void CommitEditingValue()
        {
            // Delegates to the host, which writes any value still open in the inline editor.
            NativeHost.CommitEditor();
        }
    }
}
