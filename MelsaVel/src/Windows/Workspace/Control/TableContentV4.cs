/*
 * Hosts a native table surface inside a WPF Grid and feeds it result rows, keyboard input and
 * wheel messages. Rows can be queued from any thread through EnqueuePreparedData: the queue is
 * guarded by one lock and drained on the dispatcher, and each batch's Task completes once its rows
 * are committed. AppendCore compares the incoming columns with the current set. On a real schema
 * change it clears selection and sort and restores cached column order and sizes. Keyboard input
 * is split between a browsing state, with focus on this control, and an editing state, with focus
 * on the native cell editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using MelsaVel.Source.Service;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control {
    public sealed partial class TableContentV4 : Grid, PluginDelegate {
        private readonly TableContentV4ColumnLayout ColumnLayout = new TableContentV4ColumnLayout();
        private readonly TableContentV4Selection Selection = new TableContentV4Selection();
        /// <summary>
        /// Guards PendingAppends, PendingFinishCompletions and AppendDrainScheduled, because
        /// EnqueuePreparedData takes the lock without checking dispatcher access while
        /// DrainPendingAppends runs on the dispatcher.
        /// </summary>
        private readonly object AppendSync = new object();
        private readonly Queue<PendingAppend> PendingAppends = new Queue<PendingAppend>();
        private readonly Queue<Action> PendingFinishCompletions = new Queue<Action>();
        private DatabaseService DatabaseSv;
        private readonly TableContentV4NativeHost NativeHost;
        private readonly TableContentV4RowNumbersMode RowNumbersMode;
        /// <summary>
        /// Lets only one normal-priority drain be posted for any number of enqueues.
        /// DrainPendingAppends clears it inside the lock before taking the queue, so rows enqueued
        /// during a drain schedule a fresh one.
        /// </summary>
        private bool AppendDrainScheduled;
        /// <summary>
        /// Makes the next append with columns call UpdateTable even when the schema is unchanged;
        /// AppendCore resets it afterwards.
        /// </summary>
        private bool RefreshColumnMetadataOnNextAppend;
        private string DataFontFamily = SystemFonts.MessageFontFamily.Source;
        private double DataFontSize = SystemFonts.MessageFontSize;
        private FontFamily DataFontFamilyForMeasurement = SystemFonts.MessageFontFamily;
        private FontStyle DataFontStyle = FontStyles.Normal;
        private FontWeight DataFontWeight = FontWeights.Normal;
        private FontStretch DataFontStretch = FontStretches.Normal;
        /// <summary>
        /// Volatile because it is read outside the dispatcher, in PrepareRows loops and under
        /// AppendSync by enqueuing threads.
        /// </summary>
        private volatile bool IsCleanedUp;
        /// <summary>
        /// Bumped with Interlocked after every append and every ReplaceRows, so each data change
        /// gets a new value.
        /// </summary>
        private long DataGeneration;
        private long SelectionRevisionValue;
        private TableContentV4Palette Palette;
        private WorkspaceWindow RowNumberSettingsWindow;
        private bool IsThemeChangedAttached;
        private HwndSource WheelInputSource;
        private readonly HwndSourceHook WheelInputHook;
        private Window InputOwnerWindow;
        private bool EditorFocusRestorePending;
        private long EditorFocusRestoreSession;
        private long EditorFocusRestoreRequest;
        private long QueuedEditorFocusRestoreRequest;
        private const int MaximumAutomaticWidthSampleRows = 50;
        /// <summary>
        /// Also caps compact page capacity in CompactPageCapacity, so one page holds at most 4096
        /// rows.
        /// </summary>
        private const int AutomaticWidthCellMeasurementBudget = 4096;
        private const int CellPreviewMaximumCharacters = 500;
        private List<ColumnInterface> UnfilteredColumns;
        private HashSet<string> ActiveVisibleColumnNames;
        private List<RowInterface> LocalFilterRows;
        private bool isReadOnly;
        private const int QuickFilterPreviewMaximumCharacters = 160;
        private ContextMenu ActiveContextMenu;
        private Window ActiveContextMenuOwnerWindow;
        private RowInterface EditingRow;
        private ColumnInterface EditingColumn;
        private bool IsEditingCell;
        private bool EditorModified;
        private bool EditorInitializing;
        private bool EditorClosing;
        private long EditSession;
        private const int EditorHistoryMaximumEntries = 256;
        private const int EditorHistoryMaximumCharacters = 2097152;
        private long EditorUndoCharacterCount;
        private bool EditorHistoryApplying;
        private int EditorHistoryTransactionDepth;
        private bool EditorHistoryChangedInTransaction;
        private List<RowInterface> NaturalRows;
        private bool SortWorkerActive;
        private long SortOperation;
        private long ActiveSortOperation;
        private bool HasQueuedSort;
        private ColumnInterface RequestedSortColumn;
        private List<HeaderSort> RequestedSortList;
        private const long RectangularSelectionMaxBulkCellCount = 250000L;
        private const int RectangularSelectionMaxBulkRowCount = 50000;
        private const int RectangularSelectionMaxNotifiedRowCount = 10000;
        private const int RectangularSelectionMaxClipboardTextLength = 64 * 1024 * 1024;
        private const string RectangularSelectionClipboardFormat = "MelsaVel.RectangularCells.v1";
        private bool HasRectangularSelectionState;
        private bool RectangularSelectionRowReversed;
        private bool RectangularSelectionColumnReversed;
        private bool RectangularSelectionOwnsRowRange;
        private bool RectangularSelectionPointerActive;
        private bool RectangularSelectionDidDrag;
        private TableContentV4RectangularDragMode RectangularSelectionDragMode;
        private long RectangularSelectionGeneration;
        internal bool AllowsStructureRowReordering { get; set; }
        public List<ColumnInterface> ResColumns { get; } = new List<ColumnInterface>();
        public List<RowInterface> ResRows { get; } = new List<RowInterface>();
        public Dictionary<string, DataGridLength> CachedColumnSize { get; set; } = new Dictionary<string, DataGridLength>();
        public Dictionary<string, int> CachedColumnPosition { get; set; } = new Dictionary<string, int>();
        public RowType Type { get; set; } = RowType.Unknown;
        private DataGridHeadersVisibility GridHeadersVisibility = DataGridHeadersVisibility.Column;
        private ScrollBarVisibility GridVerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        private string LocalFilterKeyword = string.Empty;
        public bool CanUserSortColumns { get; set; } = true;
        public bool CanUserResizeColumns { get; set; } = true;
        public bool CanUserReorderColumns { get; set; } = true;
        public double FixedHeaderWidth { get; set; } = 100;
        public bool AlwaysShowScrollBars { get; set; } = true;
        /// <summary>
        /// Starts at (-1, -1), which matches no row or column index.
        /// </summary>
        private TableContentV4Cell EditingCell = new TableContentV4Cell(-1, -1);
        private readonly List<EditorHistoryEntry> EditorUndoHistory = new List<EditorHistoryEntry>();
        private readonly List<EditorHistoryEntry> EditorRedoHistory = new List<EditorHistoryEntry>();
        private string EditorOriginalText = string.Empty;
        private readonly List<HeaderSort> CurrentSorts = new List<HeaderSort>();
        private HeaderSortDirection RequestedSortDirection = HeaderSortDirection.Unsorted;
        /// <summary>
        /// The rectangular-selection indexes below all start at -1, outside any valid row or column
        /// index, until a selection is made.
        /// </summary>
        private int RectangularSelectionTop = -1;
        private int RectangularSelectionBottom = -1;
        private int RectangularSelectionLeft = -1;
        private int RectangularSelectionRight = -1;
        private int RectangularSelectionAnchorRow = -1;
        private int RectangularSelectionAnchorColumn = -1;
        private int RectangularSelectionActiveRow = -1;
        private int RectangularSelectionActiveColumn = -1;
        private int RectangularSelectionFixedRow = -1;
        private int RectangularSelectionFixedColumn = -1;
        private int RectangularSelectionFixedTop = -1;
        private int RectangularSelectionFixedBottom = -1;
        private int RectangularSelectionFixedLeft = -1;
        private int RectangularSelectionFixedRight = -1;

        /// <summary>
        /// Same as the full constructor with row numbers turned off.
        /// </summary>
        public TableContentV4(DatabaseService databaseSv)
            : this(databaseSv, TableContentV4RowNumbersMode.None) {
        }

        public TableContentV4(DatabaseService databaseSv, TableContentV4RowNumbersMode rowNumbersMode) {
            DatabaseSv = databaseSv;
            RowNumbersMode = rowNumbersMode;
            // The hook delegate is kept in a readonly field so it lives as long as the control;
            // HwndSource holds hooks only weakly, so an unstored lambda could be collected.
            WheelInputHook = WheelInputWindowProc;

            // Leave keyboard focus with TableContentV4 so editor/global shortcuts keep
            // their existing focus-scoped routing instead of being displaced by the
            // native surface.
            Focusable = true;
            ClipToBounds = true;
            // The native host is the only child and fills the grid; ClipToBounds keeps its drawing
            // inside this control.
            NativeHost = new TableContentV4NativeHost(this) { Focusable = false };
            Children.Add(NativeHost);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            ApplyConfiguredRowNumberVisibility();
            UpdateFont();
        }

        /// <summary>
        /// Moves keyboard focus to the grid. If a deferred editor focus restore is still pending
        /// during an edit, that request is dropped and the edit is committed first. When the commit
        /// fails in the same edit session, focus goes back to the native editor at Input priority
        /// and the grid is not focused, so the user stays in the failed edit.
        /// </summary>
        internal void FocusGridInput() {
            if (EditorFocusRestorePending && IsEditingCell) {
                long session = EditorFocusRestoreSession;
                ClearPendingEditorFocusRestore();
                // Comparing EditSession with the captured session makes the commit apply only to
                // the edit that asked for the restore; if a newer edit has started, no commit is
                // tried here.
                if (EditSession == session && !CommitEdit(false)) {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => {
                        NativeHost.FocusEditor();
                    }));
                    return;
                }
            }
            if (IsLoaded && IsVisible && IsEnabled) {
                Keyboard.Focus(this);
            }
        }

        /// <summary>
        /// Three states: Editing needs an open edit with the native editor focused; Browsing needs
        /// no open edit and focus on this control itself rather than a descendant; anything else,
        /// such as an edit with focus elsewhere, is Inactive and routes no keys.
        /// </summary>
        private KeyboardOwnership CurrentKeyboardOwnership {
            get {
                if (IsEditingCell && NativeHost.IsEditorFocused) {
                    return KeyboardOwnership.Editing;
                }
                if (!IsEditingCell && Keyboard.FocusedElement == this) {
                    return KeyboardOwnership.Browsing;
                }
                return KeyboardOwnership.Inactive;
            }
        }

        internal bool IsCellEditorKeyboardActive {
            get { return CurrentKeyboardOwnership == KeyboardOwnership.Editing; }
        }

        /// <summary>
        /// Builds a PreviewMouseDown routed event from a native pointer press so WPF handlers on
        /// this element and its ancestors see it. It returns whether any handler marked it handled,
        /// and returns false before the control is loaded.
        /// </summary>
        internal bool RaiseNativePreviewPointerDown(MouseButton button) {
            if (!IsLoaded) {
                return false;
            }
            // Environment.TickCount turns negative after about 24.9 days of uptime, so masking
            // with int.MaxValue keeps the timestamp non-negative.
            var args = new MouseButtonEventArgs(Mouse.PrimaryDevice,
                Environment.TickCount & int.MaxValue, button) {
                RoutedEvent = Mouse.PreviewMouseDownEvent,
                Source = this
            };
            RaiseEvent(args);
            return args.Handled;
        }

        /// <summary>
        /// Window-procedure hook for wheel messages. It steps aside when another hook already
        /// handled the message, after cleanup, when the control is not loaded, visible and enabled,
        /// for non-wheel messages, or when the cursor is off the grid. Otherwise the native host
        /// decides. The return value is always zero; only the handled flag tells WPF to stop
        /// processing.
        /// </summary>
        private IntPtr WheelInputWindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (handled
                || IsCleanedUp
                || !IsLoaded
                || !IsVisible
                || !IsEnabled
                || !TableContentV4NativeHost.IsWheelMessage(message)
                || !NativeHost.IsWheelCursorOverGrid()) {
                return IntPtr.Zero;
            }
            handled = NativeHost.TryHandleWheelMessage(message, wParam);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Reports whether the cell editor should consume a key. This is only possible while
        /// editing, and covers grid-level edit actions and keys the native editor itself wants.
        /// </summary>
        internal bool OwnsCellEditorKey(Key key, ModifierKeys modifiers) {
            if (CurrentKeyboardOwnership != KeyboardOwnership.Editing) {
                return false;
            }
            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            return IsEditingGridActionKey(key, modifiers)
                || TableContentV4NativeHost.ShouldDispatchToNativeEditor(virtualKey, key, modifiers);
        }

        /// <summary>
        /// Grid-level keys while editing: Ctrl+Z undo, Ctrl+Y or Ctrl+Shift+Z redo, Ctrl+A,
        /// Ctrl+Delete and Ctrl+Backspace, and the fallback commands. Escape, Enter and Tab count
        /// with any modifiers. Up and Down count only with no modifier, so Shift+Up is not one of
        /// them.
        /// </summary>
        private static bool IsEditingGridActionKey(Key key, ModifierKeys modifiers) {
            ModifierKeys modifyingModifiers = modifiers & (ModifierKeys.Alt
                | ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows);
            return (key == Key.Z && modifyingModifiers == ModifierKeys.Control)
                || (key == Key.Y && modifyingModifiers == ModifierKeys.Control)
                || (key == Key.Z && modifyingModifiers == (ModifierKeys.Control | ModifierKeys.Shift))
                || (key == Key.A && modifyingModifiers == ModifierKeys.Control)
                || ((key == Key.Delete || key == Key.Back) && modifyingModifiers == ModifierKeys.Control)
                || IsEditingGridFallbackCommand(key, modifyingModifiers)
                || key == Key.Escape
                || key == Key.Return || key == Key.Enter || key == Key.Tab
                || ((key == Key.Up || key == Key.Down) && modifyingModifiers == ModifierKeys.None);
        }

        /// <summary>
        /// Only acts in the browsing state. Text-input rewrites are swallowed outright. Alt
        /// combinations arrive as Key.System with the real key in SystemKey. A key stays unhandled
        /// only when routing sends it to the application, so its own shortcuts still bubble.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            base.OnPreviewKeyDown(e);
            if (e.Handled || CurrentKeyboardOwnership != KeyboardOwnership.Browsing) {
                return;
            }
            if (KeyboardExtension.IsTextInputRewrite(e)) {
                e.Handled = true;
                return;
            }
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            e.Handled = RouteBrowsingKeyDown(key,
                e.KeyboardDevice.Modifiers) != BrowsingKeyRoute.Application;
        }

        /// <summary>
        /// While browsing, typed text is marked handled so it does not reach enclosing elements.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e) {
            base.OnPreviewTextInput(e);
            if (!e.Handled && CurrentKeyboardOwnership == KeyboardOwnership.Browsing) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Notifies the native host only when focus has left this control and all of its
        /// descendants, not when it moves to a child.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) {
            base.OnLostKeyboardFocus(e);
            if (!IsKeyboardFocusWithin) {
                NativeHost.GridKeyboardFocusLost();
            }
        }

        /// <summary>
        /// Repaints the native grid so focus-dependent drawing matches the new focus state.
        /// </summary>
        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e) {
            base.OnIsKeyboardFocusWithinChanged(e);
            NativeHost?.InvalidateGrid();
            NoteJumpFocus();
        }

        public SQLItem Table { get; set; }
        public string Query { get; set; }
        public bool IsAppendingData { get; set; }
        public bool IsDataReplacementPending { get; internal set; }
        public double RowHeight {
            get { return NativeHost.RowHeightDip; }
        }
        public int SelectedRowCount {
            get { return Selection.SelectedRowCount; }
        }
        public int ColumnCount {
            get { return ResColumns.Count; }
        }
        internal string FontFamilyName {
            get { return DataFontFamily; }
        }
        internal double FontSizeDip {
            get { return DataFontSize; }
        }
        internal FontStyle WpfFontStyle {
            get { return DataFontStyle; }
        }
        internal FontWeight WpfFontWeight {
            get { return DataFontWeight; }
        }
        internal bool Appending { get { return IsAppendingData; } }

        /// <summary>
        /// Converts legacy RowData entries in place into compact rows that share one schema built
        /// from the given columns. CompactRowData and other row types are left as they are. Nothing
        /// happens for empty rows or columns. Cleanup is checked every 256 rows, at indexes 0, 256,
        /// 512 and so on, so a long conversion stops soon after the control is cleaned up.
        /// </summary>
        public void PrepareRows(List<ColumnInterface> columns, List<RowInterface> rows) {
            if (IsCleanedUp || rows.Count == 0 || columns.Count == 0) {
                return;
            }
            CompactRowSchema schema = null;
            CompactRowPage page = null;
            for (int index = 0; index < rows.Count; index++) {
                if ((index & 255) == 0 && IsCleanedUp) {
                    return;
                }
                if (rows[index] is CompactRowData) {
                    continue;
                }
                if (!(rows[index] is RowData legacyRow)) {
                    continue;
                }
                // The schema is built only when the first legacy row is found, so lists without
                // legacy rows allocate nothing.
                if (schema == null) {
                    schema = new CompactRowSchema(columns);
                }
                // A new page is started when none exists yet or the current one is full, and it is
                // sized for the rows still left.
                if (page == null || !page.HasCapacity) {
                    page = new CompactRowPage(schema,
                        CompactPageCapacity(rows.Count - index));
                }
                rows[index] = page.Add(legacyRow);
            }
        }

        /// <summary>
        /// Rounds the remaining row count up to a power of two between 64 and 4096. Example: 1000
        /// left gives a target of 1000, and doubling goes 64, 128, 256, 512, 1024, so the result is
        /// 1024. 10 left gives 64, and 100000 left gives 4096.
        /// </summary>
        private static int CompactPageCapacity(int remainingRows) {
            int target = Math.Min(AutomaticWidthCellMeasurementBudget,
                Math.Max(64, remainingRows));
            int capacity = 64;
            while (capacity < target) {
                capacity <<= 1;
            }
            return capacity;
        }

        /// <summary>
        /// Synchronous append on the dispatcher thread. It passes invalidate as null, so the native
        /// view is notified right away.
        /// </summary>
        public void AppendData(List<ColumnInterface> columns, List<RowInterface> rows) {
            if (IsCleanedUp) {
                return;
            }
            VerifyAccess();
            AppendCore(columns, rows, invalidate: null);
        }

        /// <summary>
        /// Converts rows on the caller's thread, then queues them. The returned task gives true
        /// once the rows are committed, false if the control was cleaned up first, or the error if
        /// the commit throws.
        /// </summary>
        public Task<bool> AppendDataWithCompletion(List<ColumnInterface> columns, List<RowInterface> rows) {
            PrepareRows(columns, rows);
            return EnqueuePreparedData(columns, rows, null);
        }

        internal Task<bool> EnqueuePreparedData(
            List<ColumnInterface> columns,
            List<RowInterface> rows,
            Action<List<RowInterface>, int, int> beforeCommit) {
            // Asynchronous continuations keep awaiting code from running inline inside the drain
            // loop when TrySetResult is called on the dispatcher.
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            lock (AppendSync) {
                if (IsCleanedUp) {
                    completion.TrySetResult(false);
                    return completion.Task;
                }
                PendingAppends.Enqueue(new PendingAppend(
                    columns, rows, beforeCommit, completion));
                if (!AppendDrainScheduled) {
                    AppendDrainScheduled = true;
                    // Render priority lets several enqueues pile up and be committed by one drain.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                        new Action(DrainPendingAppends));
                }
            }
            return completion.Task;
        }

        /// <summary>
        /// Posts an extra drain at Send priority even when one is already scheduled. Whichever runs
        /// second finds the queue empty, but still notifies the view and runs any waiting finish
        /// callbacks.
        /// </summary>
        internal void ForcePendingAppendFlush() {
            lock (AppendSync) {
                if (IsCleanedUp || PendingAppends.Count == 0) {
                    return;
                }
                if (!AppendDrainScheduled) {
                    AppendDrainScheduled = true;
                }
            }
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                new Action(DrainPendingAppends));
        }

        /// <summary>
        /// Takes every queued batch under the lock and releases the lock before committing, so
        /// enqueuing threads are not blocked during the commit. Each batch first gets its
        /// BeforeCommit callback over its full row range, then is appended without its own
        /// invalidation. A single notification follows after all batches. If one throws, the error
        /// goes to the batches not yet completed; those already resolved true keep that result,
        /// because TrySetException does nothing on a finished task.
        /// </summary>
        private void DrainPendingAppends() {
            VerifyAccess();
            var drained = new List<PendingAppend>();
            lock (AppendSync) {
                AppendDrainScheduled = false;
                while (PendingAppends.Count > 0) {
                    drained.Add(PendingAppends.Dequeue());
                }
            }
            // After cleanup, queued batches are resolved false instead of being left pending
            // forever.
            if (IsCleanedUp) {
                foreach (PendingAppend item in drained) {
                    item.Completion.TrySetResult(false);
                }
                return;
            }
            try {
                foreach (PendingAppend item in drained) {
                    item.BeforeCommit?.Invoke(item.Rows, 0, item.Rows.Count);
                    AppendCore(item.Columns, item.Rows, invalidate: false,
                        rowsAlreadyPrepared: true);
                    item.Completion.TrySetResult(true);
                }
                NotifyDataChangedPreservingStreamingOffsets();
                CompletePendingFinishCompletions();
            } catch (Exception error) {
                foreach (PendingAppend item in drained) {
                    item.Completion.TrySetException(error);
                }
                CompletePendingFinishCompletions();
            }
        }

        /// <summary>
        /// Adds rows and, when needed, replaces the column set. A schema change means a different
        /// column count or a different set of column cache keys compared in sorted order. So
        /// current [a, b] with incoming [b, a] is not a change, and only the rows are appended.
        /// </summary>
        private void AppendCore(List<ColumnInterface> columns, List<RowInterface> rows, bool? invalidate,
            bool rowsAlreadyPrepared = false) {
            if (IsCleanedUp) {
                return;
            }
            if (!rowsAlreadyPrepared && rows.Exists(row => row is RowData)) {
                PrepareRows(columns, rows);
            }
            // Any incoming rows cancel a pending sort, because its input would no longer match the
            // row list.
            if (rows.Count > 0) {
                CancelPendingSort();
            }

            IReadOnlyList<ColumnInterface> completeColumns = CompleteColumnSet;
            bool replacesResultSchema = completeColumns.Count != columns.Count
                || !completeColumns.Select(ColumnCacheKey)
                    .OrderBy(key => key, StringComparer.Ordinal)
                    .SequenceEqual(columns.Select(ColumnCacheKey)
                        .OrderBy(key => key, StringComparer.Ordinal));
            if (replacesResultSchema) {
                NativeResetRectangularSelection(false);
                Selection.Clear();
                ResetSortState();
                // Current widths and positions are saved before the switch, so columns that appear
                // again keep them.
                if (completeColumns.Count > 0) {
                    CachedColumnSize = BuildCurrentColumnSizes();
                    CachedColumnPosition = BuildCurrentColumnPositions();
                }

                var cachedPositions = columns
                    .Select(column => CachedColumnPosition.TryGetValue(
                        ColumnCacheKey(column), out int position) ? position : -1)
                    .ToList();
                IEnumerable<ColumnInterface> orderedColumns = columns;
                // Cached order is used only when every incoming column has a distinct cached
                // position inside the new range. Example: cached x=1 and y=0 with incoming [x, y]
                // gives [y, x]. If any column has no cached position, it maps to -1 and the
                // incoming order is kept.
                if (cachedPositions.Count == columns.Count
                    && cachedPositions.All(position => position >= 0
                        && position < columns.Count)
                    && cachedPositions.Distinct().Count() == columns.Count) {
                    orderedColumns = columns
                        .Select((column, index) => new { Column = column,
                            Position = cachedPositions[index] })
                        .OrderBy(item => item.Position)
                        .Select(item => item.Column);
                }
                List<ColumnInterface> orderedColumnList = orderedColumns.ToList();

                InstallCompleteColumnSet(orderedColumnList);
            }

            if (rows.Count > 0) {
                AppendRowsToCurrentView(rows);
            }
            // Column metadata is rebuilt only on a schema change or when a refresh was requested,
            // and only if columns were supplied.
            if (columns.Count > 0 && (replacesResultSchema
                || RefreshColumnMetadataOnNextAppend)) {
                UpdateTable();
                RefreshColumnMetadataOnNextAppend = false;
            }

            if (replacesResultSchema) {
                RebuildColumnLayout();
            }

            Interlocked.Increment(ref DataGeneration);
            // Both null and true notify here. The drain passes false and sends one notification
            // for the whole batch instead.
            if (invalidate != false) {
                NotifyDataChangedPreservingStreamingOffsets();
            }
            RenderedRowsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces all rows in the current schema. The last selected cell is captured before the
        /// list is cleared, then sort, rectangular selection and row selection are reset. The view
        /// scrolls back to the top and the captured cell is reselected when there was one.
        /// </summary>
        public void ReplaceRows(List<RowInterface> rows) {
            if (IsCleanedUp) {
                return;
            }
            VerifyAccess();
            if (rows.Exists(row => row is RowData)) {
                PrepareRows(ResColumns, rows);
            }

            int restoredRow;
            int restoredColumn;
            bool restoredSelection = TryCaptureLastSelection(out restoredRow, out restoredColumn);

            ResetSortState();
            ResRows.Clear();
            ResRows.AddRange(rows);
            NativeResetRectangularSelection(false);
            Selection.Clear();
            Interlocked.Increment(ref DataGeneration);
            NativeHost.DataChanged(resetScroll: true);
            if (restoredSelection) {
                RestoreSelectedCell(restoredRow, restoredColumn);
            }
            RenderedRowsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ends streaming. When a callback is given while batches are still queued or a drain is
        /// scheduled, the callback waits in PendingFinishCompletions and a Send-priority drain is
        /// forced, so it runs only after those rows are committed. Otherwise it runs immediately.
        /// Without a callback, nothing waits for the queue.
        /// </summary>
        public void FinishLoadingData(Action completed = null) {
            if (IsCleanedUp) {
                return;
            }
            VerifyAccess();
            AppendPendingInsertedRows();
            // Appending is marked finished before the view refresh below, so the refresh already
            // sees the finished state.
            IsAppendingData = false;
            bool waitForDrain = false;
            if (completed != null) {
                lock (AppendSync) {
                    waitForDrain = PendingAppends.Count > 0 || AppendDrainScheduled;
                    if (waitForDrain) {
                        PendingFinishCompletions.Enqueue(completed);
                    }
                }
            }
            NativeHost.DataChanged(resetScroll: true);
            if (waitForDrain) {
                ForcePendingAppendFlush();
                return;
            }
            if (completed != null) {
                completed.Invoke();
            }
        }

        public event SelectedRowsEventHandler RowChanged;
        public event EventHandler RowDataChanged;
        public event EventHandler RenderedRowsChanged;
        public event ForeignKeyEventHandler OpenForeignKeyEvent;
        public event EventHandler SelectedItemClosed;
        public event SelectedRowsEventHandler ContentRowsChanged;
        public event EventHandler ValidateActionControls;
        public event EventHandler BuildTitle;
        public event EventHandler CustomQuerySave;
        public event EventHandler OpenRowDetailHandler;
        public Func<RowInterface, SQLItem> OverviewItemResolver { get; set; }
        /// <summary>
        /// Read-only views over the live row and column lists, not copies, so they reflect later
        /// appends and replacements.
        /// </summary>
        internal IReadOnlyList<RowInterface> Rows {
            get { return ResRows; }
        }
        internal IReadOnlyList<ColumnInterface> Columns {
            get { return ResColumns; }
        }
        internal TableContentV4ColumnLayout Layout {
            get { return ColumnLayout; }
        }
        internal TableContentV4Selection Selected {
            get { return Selection; }
        }
    }
}
