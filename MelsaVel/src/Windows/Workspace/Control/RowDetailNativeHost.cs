/*
 * A WPF HwndHost for a native Win32 window that draws detail rows, each a label above a value, and
 * places a native multiline EDIT control over one row to edit it. The shown part holds the row
 * list, the per-row layout arrays, the vertical scroll offset, search-match state and deferred
 * editor requests. SetRows swaps in new rows while keeping the scroll anchor and per-column
 * viewport state. The search-match methods pick a match, scroll it into view and paint highlight
 * spans with GDI. Code sets LayoutDirty and then calls EnsureLayout before it reads RowTops or
 * RowHeights, and FullDocumentsPublished finishes match reveals and editor requests that were
 * waiting for documents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace.Control {
    internal sealed partial class RowDetailNativeHost : HwndHost {
        /// <summary>
        /// Win32 window class name passed when creating the native multiline edit control.
        /// </summary>
        private const string EditorClassName = "EDIT";
        /// <summary>
        /// Raw Win32 values for window styles, window and edit-control messages, SetWindowPos and
        /// RedrawWindow flags, dialog codes, DrawText flags and cursor ids, kept as ints for the
        /// P/Invoke calls in NativeMethods.
        /// </summary>
        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private const int WsClipChildren = 0x02000000;
        private const int WsClipSiblings = 0x04000000;
        private const int WsTabStop = 0x00010000;
        private const int StaticNotify = 0x00000100;
        private const int EsMultiline = 0x0004;
        private const int EsAutoVScroll = 0x0040;
        private const int EsAutoHScroll = 0x0080;
        private const int EsWantReturn = 0x1000;
        private const int GwlpWndProc = -4;
        private const int WmPaint = 0x000F;
        private const int WmEraseBkgnd = 0x0014;
        private const int WmSetCursor = 0x0020;
        private const int WmSize = 0x0005;
        private const int WmSetFont = 0x0030;
        private const int WmGetDlgCode = 0x0087;
        private const int WmKeyDown = 0x0100;
        private const int WmChar = 0x0102;
        private const int WmSystemKeyDown = 0x0104;
        private const int WmMouseMove = 0x0200;
        private const int WmMouseLeave = 0x02A3;
        private const int WmLButtonDown = 0x0201;
        private const int WmLButtonUp = 0x0202;
        private const int WmLButtonDoubleClick = 0x0203;
        private const int WmCaptureChanged = 0x0215;
        private const int WmMouseWheel = 0x020A;
        private const int WmPointerWheel = 0x024E;
        private const int WmCut = 0x0300;
        private const int WmCopy = 0x0301;
        private const int WmPaste = 0x0302;
        private const int WmClear = 0x0303;
        private const int WmDpiChanged = 0x02E0;
        private const int WmDpiChangedAfterParent = 0x02E3;
        private const int WmControlColorEdit = 0x0133;
        private const int WmSetFocus = 0x0007;
        private const int WmKillFocus = 0x0008;
        private const int EmGetRect = 0x00B2;
        private const int EmSetSel = 0x00B1;
        private const int EmSetRect = 0x00B3;
        private const int EmGetLineCount = 0x00BA;
        private const int EmLineIndex = 0x00BB;
        private const int EmLineLength = 0x00C1;
        private const int EmGetSel = 0x00B0;
        private const int EmGetFirstVisibleLine = 0x00CE;
        private const int EmLineScroll = 0x00B6;
        private const int EmLineFromChar = 0x00C9;
        private const int EmSetLimitText = 0x00C5;
        private const int EmCanUndo = 0x00C6;
        private const int EmEmptyUndoBuffer = 0x00CD;
        private const int SwHide = 0;
        private const int SwShow = 5;
        private const int SwpNoActivate = 0x0010;
        private const int SwpNoZOrder = 0x0004;
        private const int SwpNoMove = 0x0002;
        private const int SwpNoSize = 0x0001;
        private const int DlgcWantArrows = 0x0001;
        private const int DlgcWantTab = 0x0002;
        private const int DlgcWantAllKeys = 0x0004;
        private const int DlgcWantChars = 0x0080;
        private const int DtNoPrefix = 0x0800;
        private const int DtEndEllipsis = 0x8000;
        private const int DtSingleLine = 0x0020;
        private const int DtVCenter = 0x0004;
        private const int DtRight = 0x0002;
        private const int DtWordBreak = 0x0010;
        private const int DtEditControl = 0x00002000;
        private const int DtCalcRect = 0x0400;
        private const int Transparent = 1;
        private const int TmeLeave = 0x00000002;
        private const int EnChange = 0x0300;
        private const int WmCommand = 0x0111;
        private const int HtClient = 1;
        private const int IdcArrow = 32512;
        private const int IdcIBeam = 32513;
        private const int RdwInvalidate = 0x0001;
        private const int RdwNoErase = 0x0020;
        private const int RdwUpdateNow = 0x0100;

        /// <summary>
        /// Single-character ellipsis, so a truncated value gains one character rather than three
        /// dots.
        /// </summary>
        private const string EllipsisText = "…";
        /// <summary>
        /// Layout sizes in device-independent pixels; they are turned into device pixels for the
        /// current Dpi through ScaleDip, as RevealValueMatch does with RowBottomGapDip.
        /// </summary>
        private const double LayoutSpacingDip = 8;
        private const double LabelHeightDip = 20;
        private const double ValueMinimumHeightDip = 21;
        private const double RowBottomGapDip = 8;
        private const double ValueHorizontalMarginDip = 1;
        private const double ValueHorizontalPaddingDip = 8;
        private const double ValueCornerRadiusDip = 4;
        private const double EditorInsetDip = 2;
        private const double ActionWidthDip = 22;
        private const double ActionButtonSizeDip = 19;
        private const double ActionButtonInsetDip = 1;
        private const double CellScrollbarWidthDip = 12;
        private const double CellScrollbarButtonHeightDip = 12;
        private const double CellScrollbarThumbPaddingDip = 3;
        private const double CellScrollbarMinimumThumbDip = 30;
        private const double CellScrollbarBorderInsetDip = 1;
        private const double CellScrollbarThinKnobDip = 2;
        private const double CellScrollbarWideKnobDip = 6;
        private const double CellScrollbarArrowLengthDip = 8;
        private const double CellScrollbarArrowDepthDip = 6;
        private const double CellScrollbarArrowInsetDip = 5;
        private const double BinaryPreviewMaximumHeightDip = 240;
        private const double BinaryIconHeightDip = 32;
        /// <summary>
        /// Upper bound on wrapped lines per row; FindValueMatchLine searches only this many lines
        /// of a row.
        /// </summary>
        internal const int MaximumDisplayLines = 42;
        /// <summary>
        /// Character limits for the editor's large-text mode, which the EditorLarge* fields below
        /// track with a window start, length and baseline.
        /// </summary>
        private const int LargeEditorThresholdCharacters = 262_144;
        private const int LargeEditorWindowCharacters = 65_536;
        private const int LargeEditorWindowContextCharacters = 8_192;
        /// <summary>
        /// Limits for the editor's pretty projection and its undo and redo histories, by entry
        /// count and by total characters.
        /// </summary>
        private const int EditorPrettyMaximumLines = 128;
        private const int EditorPrettyMaximumCharacters = 32_768;
        private const int LargeEditorHistoryMaximumEntries = 128;
        private const int EditorHistoryMaximumEntries = 256;
        private const int EditorHistoryMaximumCharacters = 2 * 1024 * 1024;
        /// <summary>
        /// Cap on how many wheel notches one outer wheel message may scroll, in units of a standard
        /// notch.
        /// </summary>
        private const double MaximumOuterWheelNotchesPerMessage = 1.5;

        /// <summary>
        /// Controller that created this host and owns the rows it shows.
        /// </summary>
        private readonly RowDetailController Owner;
        private IReadOnlyList<DetailRow> Rows = Array.Empty<DetailRow>();
        /// <summary>
        /// Null means no value search is active: MoveValueMatch then returns false and
        /// ReplaceValueMatches does nothing. A non-null empty list means a search with no hits.
        /// </summary>
        private IReadOnlyList<(DetailRow Row, MelsaVel.Source.Service.QuerySearchRange Range)> ValueMatches;
        /// <summary>
        /// Set after a reveal so FullDocumentsPublished repeats it once, since the match line may
        /// only exist after full documents are laid out.
        /// </summary>
        private bool ValueMatchRevealPending;
        /// <summary>
        /// Per-row layout arrays, index-parallel to Rows and refilled by layout; they can be stale
        /// until EnsureLayout runs after LayoutDirty is set.
        /// </summary>
        private int[] RowTops = Array.Empty<int>();
        private int[] RowHeights = Array.Empty<int>();
        private int[] RowPreviewHeights = Array.Empty<int>();
        private bool[] RowTextTruncated = Array.Empty<bool>();
        /// <summary>
        /// For each row, its wrapped display lines, each line's character offset in the source
        /// text, and, where present, a per-character map from a display character to its source
        /// index.
        /// </summary>
        private string[][] RowWrappedLines = Array.Empty<string[]>();
        private int[][] RowWrappedLineOffsets = Array.Empty<int[]>();
        private int[][][] RowWrappedLineSourceMaps = Array.Empty<int[][]>();
        /// <summary>
        /// Per-row character position of the cell scrollbar viewport; SetRows carries it over by
        /// ColumnIndex when a row keeps the same document.
        /// </summary>
        private int[] RowScrollbarViewportCharacters = Array.Empty<int>();
        private readonly List<NativeDocumentVisualLine> DocumentVisualLines = new();
        /// <summary>
        /// Scroll position in device pixels, measured against RowTops; long because the summed row
        /// heights may exceed int.
        /// </summary>
        private long VerticalOffset;
        private bool LayoutDirty = true;
        private int LayoutWidth = -1;
        private double OuterWheelPixelRemainder;
        private int OuterWheelDirection;
        private int ClientWidth;
        private int ClientHeight;
        private int Dpi = 96;
        private bool InputEnabled = true;
        /// <summary>
        /// -1 means no row is hovered.
        /// </summary>
        private int HoveredRow = -1;
        private bool HoveredAction;
        private bool TrackingMouseLeave;
        private bool EditorActionHovered;
        private bool EditorTrackingMouseLeave;
        /// <summary>
        /// Handles of the host window, the overlaid edit control and the edit control used for
        /// layout; IntPtr.Zero means not created.
        /// </summary>
        private IntPtr NativeHandle;
        private IntPtr EditorHandle;
        private IntPtr LayoutEditorHandle;
        private int LayoutEditorWidth = -1;
        private int LayoutEditorHeight = -1;
        private int LayoutEditorAssignedCharacters;
        private IntPtr EditorBackgroundBrush;
        private IntPtr NativeFont;
        private IntPtr NativeLabelFont;
        /// <summary>
        /// The edit control's previous window procedure and the managed delegate installed in its
        /// place; the delegate has to stay referenced in this field while native code may call it,
        /// or the garbage collector could free it.
        /// </summary>
        private IntPtr PreviousEditorProc;
        private NativeMethods.WindowProc EditorProc;
        private System.Drawing.Font Font;
        private System.Drawing.Font LabelFont;
        /// <summary>
        /// Index into Rows of the row being edited, or -1.
        /// </summary>
        private int EditingRow = -1;
        private bool EditorVisible;
        private bool EditorDetachedFromViewport;
        private bool EditorClosing;
        private bool EditorInitializing;
        private bool EditorHistoryApplying;
        private int EditorUndoCharacterCount;
        private string EditorOriginalText = string.Empty;
        private bool EditorLargeMode;
        private bool EditorLargeDirty;
        private int EditorLargeBaselineVersion;
        private bool EditorLargeWindowDirty;
        private bool EditorLargeWindowReloading;
        private bool EditorLargeSelectAll;
        private int EditorLargeWindowStart;
        private int EditorLargeWindowOriginalLength;
        private string EditorLargeWindowBaseline = string.Empty;
        private bool EditorPrettyProjection;
        private int EditorPrettySourceStart;
        private int EditorPrettySourceEnd;
        private int[] EditorPrettySourceMap = Array.Empty<int>();
        private RowDetailV3LargeTextBuffer EditorLargeBuffer;
        private LargeEditorHistoryEntry? EditorLargePendingUndoEntry;
        private readonly List<LargeEditorHistoryEntry> EditorLargeUndoHistory = new();
        private readonly List<LargeEditorHistoryEntry> EditorLargeRedoHistory = new();
        private readonly List<EditorHistoryEntry> EditorUndoHistory = new();
        private readonly List<EditorHistoryEntry> EditorRedoHistory = new();
        private long EditorSessionId;
        private bool EditorAcceleratorPreflight;
        private bool EditorUsesLargeNoWrapStyle;
        private bool EditorVisualRefreshPending;
        private bool EditorCaretVisible = true;
        private DispatcherTimer EditorCaretBlinkTimer;
        private bool EditorPointerSelecting;
        private bool EditorPointerDragArmed;
        private int EditorPointerDragOriginX;
        private int EditorPointerDragOriginY;
        private int EditorPointerDragAnchor;
        private int EditorPointerSelectionRow = -1;
        private int EditorPointerSelectionAnchorStart;
        private int EditorPointerSelectionAnchorEnd;
        private EditorPointerSelectionUnit EditorPointerSelectionMode;
        private int LastEditorClickRow = -1;
        private int LastEditorClickTimestamp;
        private int LastEditorClickX;
        private int LastEditorClickY;
        /// <summary>
        /// Deferred edit request, recorded with the row's Generation and the native and WPF focus
        /// at request time; CompletePendingEditorRequest checks all of these before it opens the
        /// editor. PendingEditingRow of -1 means no request.
        /// </summary>
        private long PendingEditingGeneration;
        private int PendingEditingRow = -1;
        private bool PendingEditingSelectAll;
        private int? PendingEditingTargetCharacter;
        private IntPtr PendingEditingFocusHandle;
        private object PendingEditingWpfFocus;
        /// <summary>
        /// Cell scrollbar state: drag, hover, reveal, fade and expansion animation, idle timer and
        /// a viewport change waiting to be applied; -1 row values mean none.
        /// </summary>
        private int CellScrollbarDragRow = -1;
        private int CellScrollbarDragGrabOffset;
        private int CellScrollbarDragVirtualCharacter;
        private int CellScrollbarHoverRow = -1;
        private CellScrollbarPart CellScrollbarHoverPart;
        private int CellScrollbarRevealRow = -1;
        private double CellScrollbarOpacity;
        private double CellScrollbarOpacityTarget;
        private int CellScrollbarExpandRow = -1;
        private double CellScrollbarExpansion;
        private double CellScrollbarExpansionTarget;
        private long CellScrollbarAnimationTimestamp;
        private bool CellScrollbarAnimating;
        private DispatcherTimer CellScrollbarIdleTimer;
        private DetailRow PendingCellScrollbarSource;
        private int PendingCellScrollbarRow = -1;
        private int PendingCellScrollbarCharacter;
        private bool CellScrollbarViewportUpdatePending;
        /// <summary>
        /// Memory device context and bitmap used for drawing, the bitmap they displaced, and their
        /// size in pixels.
        /// </summary>
        private IntPtr MemoryDc;
        private IntPtr MemoryBitmap;
        private IntPtr PreviousBitmap;
        private int BufferWidth;
        private int BufferHeight;
        private int NativeTextHeightPixels;
        private int LastVisibleRowCount;
        private bool NativeClipInitialized;
        private bool NativeClipUpdatePending;
        private System.Drawing.Rectangle NativeClipRectangle = new System.Drawing.Rectangle(-1, -1, -1, -1);
        private int NativeClipClientWidth = -1;
        private int NativeClipClientHeight = -1;

        /// <summary>
        /// Focusable lets WPF keyboard focus land on the host; pixel snapping keeps the native
        /// window on whole device pixels.
        /// </summary>
        internal RowDetailNativeHost(RowDetailController owner) {
            Owner = owner;
            Focusable = true;
            SnapsToDevicePixels = true;
        }

        internal bool IsInputEnabled {
            get => InputEnabled;
            // Changing this only stores the flag and repaints; the paint and input code reads it.
            set {
                InputEnabled = value;
                Invalidate();
            }
        }

        /// <summary>
        /// True only while the editor window is shown and bound to a row.
        /// </summary>
        internal bool IsEditing {
            get => EditorVisible && EditingRow >= 0;
        }

        /// <summary>
        /// Counts how many characters fit on one value line: average glyph width is measured from a
        /// run of 32 zero digits in the native font and divided into the available text width. For
        /// example, 600 px of width at 7.5 px per character gives 80. The result is never below 8.
        /// </summary>
        internal int EstimatedCharactersPerLine {
            get {
                // The width comes from ValueWidth when it is set, otherwise from ActualWidth, and
                // at least 120 is passed to GetAvailableTextWidth.
                int availableWidth = Math.Max(1, GetAvailableTextWidth(Math.Max(120, ValueWidth > 0
                    ? ValueWidth
                    : (int)Math.Round(Math.Max(120, ActualWidth)))));
                double characterWidth = 0;
                if (NativeFont != IntPtr.Zero) {
                    // A screen-compatible memory DC is used only for measuring; the finally block
                    // restores its old font before deleting it, so the shared NativeFont is not
                    // left selected in a dead DC.
                    IntPtr measurementDC = NativeMethods.CreateCompatibleDC(IntPtr.Zero);
                    if (measurementDC != IntPtr.Zero) {
                        IntPtr oldFont = NativeMethods.SelectObject(measurementDC, NativeFont);
                        try {
                            System.Drawing.Size size;
                            if (NativeMethods.GetTextExtentExPoint(
                                measurementDC,
                                "00000000000000000000000000000000",
                                "00000000000000000000000000000000".Length,
                                int.MaxValue,
                                out int _,
                                IntPtr.Zero,
                                out size)) {
                                characterWidth = (double)size.Width / "00000000000000000000000000000000".Length;
                            }
                        }
                        finally {
                            NativeMethods.SelectObject(measurementDC, oldFont);
                            NativeMethods.DeleteDC(measurementDC);
                        }
                    }
                }
                // Fallback when no native font exists or measuring fails: 0.61 times the data font
                // size, at least 1 px.
                if (characterWidth <= 0) {
                    characterWidth = Math.Max(1, AppDelegate.AppSetting.GetDataFontSize() * 0.61);
                }
                return Math.Max(8, (int)Math.Floor(availableWidth / characterWidth));
            }
        }

        /// <summary>
        /// Replaces the row list without losing the reader's place: the top visible row is
        /// remembered by ColumnIndex together with the pixel offset into it. State is carried over
        /// only for rows showing the same document, layout is rebuilt, and the offset is mapped
        /// back. For example, if the view was 30 px into the row for column 5 and that column is
        /// now at index 2, the new offset is RowTops[2] plus min(30, RowHeights[2] - 1), clamped to
        /// MaxVerticalOffset.
        /// </summary>
        internal void SetRows(IReadOnlyList<DetailRow> rows) {
            // Search matches refer to the old rows by reference, so they are dropped here.
            ValueMatches = null;
            ValueMatchIndex = 0;
            ValueMatchRevealPending = false;
            // Drags, pending viewport changes and pending edit requests refer to old row indexes
            // and are ended before the list changes; the open editor is committed first and
            // cancelled if it is still visible afterwards.
            CancelPendingCellScrollbarViewport();
            EndCellScrollbarDrag(true);
            CancelPendingEditorRequest();
            CommitEditor();
            if (EditorVisible)
                CancelEditor();
            // Brings RowTops up to date for the old rows so the anchor row and offset within it
            // are read correctly.
            EnsureLayout();
            int previousRow = Rows.Count == 0 ? -1 : FindRowAtOffset(VerticalOffset);
            int previousColumn = previousRow >= 0 ? Rows[previousRow].ColumnIndex : -1;
            long offsetWithinRow = previousRow >= 0
                ? Math.Max(0, VerticalOffset - RowTops[previousRow])
                : 0;
            // Keyed by ColumnIndex; if two old rows share a column, the later one wins.
            var previousRowsByColumn = new Dictionary<int, DetailRow>();
            var previousViewportCharacters = new Dictionary<int, int>();
            for (int i = 0; i < Rows.Count; i++) {
                previousRowsByColumn[Rows[i].ColumnIndex] = Rows[i];
                if (i < RowScrollbarViewportCharacters.Length)
                    previousViewportCharacters[Rows[i].ColumnIndex] = RowScrollbarViewportCharacters[i];
            }
            // A null list is treated as empty.
            Rows = rows ?? Array.Empty<DetailRow>();
            RowScrollbarViewportCharacters = new int[Rows.Count];
            for (int i = 0; i < Rows.Count; i++) {
                var row = Rows[i];
                // Old state is reused only when the same column shows the same source and
                // document; otherwise the new row keeps its own defaults.
                if (!previousRowsByColumn.TryGetValue(row.ColumnIndex, out var previous) ||
                    !IsSameViewportDocument(previous, row))
                    continue;
                // The old scrollbar position is restored only when the new row has no viewport
                // position of its own.
                if (row.DisplayViewportCharacter == 0 && previousViewportCharacters.TryGetValue(row.ColumnIndex, out int previousCharacter))
                    RowScrollbarViewportCharacters[i] = previousCharacter;
                // A snapshot still pending on the old row is moved across when both rows hold the
                // same OriginalContent object, and the row is flagged to need the full document.
                if (row.PendingDisplaySnapshot == null && previous.PendingDisplaySnapshot != null &&
                    ReferenceEquals(previous.OriginalContent, row.OriginalContent)) {
                    row.PendingDisplaySnapshot = previous.PendingDisplaySnapshot;
                    row.RequiresFullDocument = true;
                }
                if (previous.NeedsCellScrollbar)
                    row.NeedsCellScrollbar = true;
                // The old viewport character is clamped to the new display length, taken from the
                // pending snapshot, then the display document, then the plain content.
                if (row.DisplayViewportCharacter == 0 && previous.DisplayViewportCharacter != 0) {
                    int displayLength = row.PendingDisplaySnapshot?.Length
                        ?? row.DisplayDocument?.Length
                        ?? row.DisplayContent.Length;
                    row.DisplayViewportCharacter = Math.Max(0,
                        Math.Min(displayLength, previous.DisplayViewportCharacter));
                }
            }
            // Marks layout dirty so the new rows are measured before RowTops and RowHeights are
            // read below.
            LayoutDirty = true;
            EnsureLayout();
            int restoredRow = -1;
            if (Rows.Count > 0) {
                for (int i = 0; i < Rows.Count; i++) {
                    if (Rows[i].ColumnIndex == previousColumn) {
                        restoredRow = i;
                        break;
                    }
                }
                // When the old column is gone, the old index is reused, capped at the last row.
                if (restoredRow < 0 && previousRow >= 0)
                    restoredRow = Math.Min(previousRow, Rows.Count - 1);
            }
            if (restoredRow >= 0) {
                // The offset inside the row is capped at its height minus one so the restored
                // position stays inside that row.
                long maximumWithinRow = Math.Min(offsetWithinRow,
                    Math.Max(0, RowHeights[restoredRow] - 1));
                VerticalOffset = Math.Max(0,
                    Math.Min(MaxVerticalOffset, RowTops[restoredRow] + maximumWithinRow));
            }
            else {
                VerticalOffset = 0;
            }
            Invalidate();
        }

        /// <summary>
        /// Decides whether two rows show the same viewport document. When either row has a
        /// TextOrigin, the answer comes from HasSameSource, and a null origin on the previous row
        /// gives false. Otherwise any shared reference among original content, display document or
        /// pending snapshot is enough.
        /// </summary>
        private static bool IsSameViewportDocument(DetailRow previous, DetailRow current) {
            if (!IsSameSourceSelection(previous, current))
                return false;
            if (previous.TextOrigin != null || current.TextOrigin != null)
                return previous.TextOrigin?.HasSameSource(current.TextOrigin) == true;
            return ReferenceEquals(previous.OriginalContent, current.OriginalContent) ||
                (previous.DisplayDocument != null && ReferenceEquals(previous.DisplayDocument, current.DisplayDocument)) ||
                (previous.PendingDisplaySnapshot != null && ReferenceEquals(previous.PendingDisplaySnapshot, current.PendingDisplaySnapshot));
        }

        /// <summary>
        /// Same type, same Table object and the same SourceRows objects in the same order; a row
        /// with no source rows never matches.
        /// </summary>
        private static bool IsSameSourceSelection(DetailRow previous, DetailRow current) {
            if (previous.Type != current.Type || !ReferenceEquals(previous.Table, current.Table) ||
                previous.SourceRows.Count != current.SourceRows.Count)
                return false;
            for (int i = 0; i < previous.SourceRows.Count; i++)
                if (!ReferenceEquals(previous.SourceRows[i], current.SourceRows[i]))
                    return false;
            return previous.SourceRows.Count > 0;
        }

        /// <summary>
        /// After a DPI or font change: refreshes font and DPI, marks layout dirty, updates the
        /// native clip now and queues another update for later.
        /// </summary>
        internal void RefreshPresentation() {
            RefreshDpiAndFont();
            LayoutDirty = true;
            UpdateNativeClipRegion();
            QueueNativeClipRegionUpdate();
            Invalidate();
        }

        /// <summary>
        /// Only the editor brush depends on the theme here; the rest is redrawn by the repaint.
        /// </summary>
        internal void RefreshTheme() {
            RefreshEditorBrush();
            Invalidate();
        }

        internal void CommitEditor() {
            CloseEditor(commit: true);
        }

        internal void CancelEditor() {
            CloseEditor(commit: false);
        }

        /// <summary>
        /// Called once full documents are ready. It rebuilds layout first so match lines and row
        /// geometry reflect the new documents, repeats a pending match reveal once, repaints, and
        /// then retries a deferred editor request.
        /// </summary>
        internal void FullDocumentsPublished() {
            LayoutDirty = true;
            EnsureLayout();
            if (ValueMatchRevealPending) {
                ValueMatchRevealPending = false;
                RevealValueMatch();
            }
            Invalidate();
            CompletePendingEditorRequest();
        }

        internal int ValueMatchIndex { get; private set; }

        /// <summary>
        /// Starts or replaces the search result list. The index is clamped into range, for example
        /// 9 with five matches becomes 4. When reveal is true the match is scrolled to now, and the
        /// pending flag makes FullDocumentsPublished scroll to it again.
        /// </summary>
        internal void SetValueMatches(IReadOnlyList<(DetailRow Row, MelsaVel.Source.Service.QuerySearchRange Range)> matches,
                                      int index, bool reveal) {
            ValueMatches = matches;
            ValueMatchIndex = matches == null || matches.Count == 0 ? 0 : Math.Max(0, Math.Min(matches.Count - 1, index));
            ValueMatchRevealPending = false;
            if (reveal) {
                RevealValueMatch();
                ValueMatchRevealPending = true;
            }
            Invalidate();
        }

        /// <summary>
        /// Replaces matches for an active search without scrolling; the current index is kept and
        /// clamped to the new count.
        /// </summary>
        internal void ReplaceValueMatches(IReadOnlyList<(DetailRow Row, MelsaVel.Source.Service.QuerySearchRange Range)> matches) {
            if (ValueMatches == null)
                return;
            ValueMatches = matches;
            ValueMatchIndex = matches.Count == 0 ? 0 : Math.Max(0, Math.Min(matches.Count - 1, ValueMatchIndex));
            Invalidate();
        }

        /// <summary>
        /// Steps to the next or previous match and wraps; going back adds Count - 1, so from index
        /// 0 of 5 matches it lands on 4. Returns true with an empty list without moving.
        /// </summary>
        internal bool MoveValueMatch(bool forward) {
            var matches = ValueMatches;
            if (matches == null)
                return false;
            if (matches.Count == 0)
                return true;
            ValueMatchIndex = (ValueMatchIndex + (forward ? 1 : matches.Count - 1)) % matches.Count;
            ValueMatchRevealPending = false;
            RevealValueMatch();
            Invalidate();
            return true;
        }

        /// <summary>
        /// Scrolls the current match into view. The row is found by reference, and then the wrapped
        /// line holding the match's first character. If that line is not laid out and the row has a
        /// cell scrollbar, the cell viewport is moved and layout rebuilt, once to the match start
        /// minus a third of the current viewport character and once to the match start itself.
        /// </summary>
        private void RevealValueMatch() {
            if (ValueMatches == null || ValueMatches.Count <= 0)
                return;
            var match = ValueMatches[ValueMatchIndex];
            int rowIndex = -1;
            for (int i = 0; i < Rows.Count; i++)
                if (ReferenceEquals(Rows[i], match.Row)) {
                    rowIndex = i;
                    break;
                }
            if (rowIndex < 0)
                return;
            EnsureLayout();
            int matchLine = FindValueMatchLine(rowIndex, match.Range);
            // For example, a current viewport character of 900 and a match start of 5000 first set
            // the viewport to 4700.
            if (matchLine < 0 && HasCellScrollbar(rowIndex)) {
                int currentCharacter = rowIndex < RowScrollbarViewportCharacters.Length
                    ? RowScrollbarViewportCharacters[rowIndex]
                    : 0;
                ApplyCellViewportCharacter(rowIndex, Math.Max(0,
                    match.Range.Start - currentCharacter / 3));
                EnsureLayout();
                matchLine = FindValueMatchLine(rowIndex, match.Range);
                if (matchLine < 0) {
                    ApplyCellViewportCharacter(rowIndex, match.Range.Start);
                    EnsureLayout();
                    matchLine = FindValueMatchLine(rowIndex, match.Range);
                }
            }
            // Layout can have fewer entries than Rows, so the geometry read below is guarded.
            if (rowIndex >= RowTops.Length)
                return;
            int valueTop = ValueTopOffset(rowIndex);
            int valueHeight = Math.Max(1, RowHeights[rowIndex] - valueTop - ScaleDip(RowBottomGapDip));
            var textBounds = GetDisplayTextBounds(GetValueBounds(0, valueHeight),
                IsSingleLineValueHeight(valueHeight), HasCellScrollbar(rowIndex));
            int fontHeight = Math.Max(1, FontHeightPixels);
            // Target pixel of the match line: row top, plus the value's top offset inside the row,
            // plus the text top inside the value, plus line index times font height. A line of -1
            // counts as the first line.
            long target = RowTops[rowIndex] + valueTop + textBounds.Top + (long)Math.Max(0, matchLine) * fontHeight;
            // Keeps the match about a third of the view away from either edge; with a 400 px
            // client and 16 px font the margin is 128 px. Nothing scrolls when the line is already
            // inside those margins.
            int margin = Math.Max(0, (ClientHeight - fontHeight) / 3);
            if (target - margin < VerticalOffset)
                SetVerticalOffset(target - margin);
            else if (target + fontHeight + margin > VerticalOffset + ClientHeight)
                SetVerticalOffset(target + fontHeight + margin - ClientHeight);
        }

        /// <summary>
        /// Returns the wrapped line holding the range's first character, or -1 when the row has no
        /// layout or the start lies beyond the first MaximumDisplayLines lines.
        /// </summary>
        private int FindValueMatchLine(int row, MelsaVel.Source.Service.QuerySearchRange range) {
            if (row < 0 || row >= RowWrappedLines.Length || row >= RowWrappedLineOffsets.Length)
                return -1;
            var lines = RowWrappedLines[row];
            var lineOffsets = RowWrappedLineOffsets[row];
            var lineMaps = row < RowWrappedLineSourceMaps.Length ? RowWrappedLineSourceMaps[row] : null;
            int count = Math.Min(MaximumDisplayLines, Math.Min(lines.Length, lineOffsets.Length));
            for (int i = 0; i < count; i++) {
                var characterSources = lineMaps != null && i < lineMaps.Length ? lineMaps[i] : null;
                if (TryGetValueMatchSpan(lines[i], lineOffsets[i], characterSources,
                        range.Start, range.Start + 1, out _, out _))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Maps a source range [start, end) onto character positions in one display line. With a
        /// character map, it takes the first and last display characters whose source index is in
        /// range and stops at the first source index at or beyond end, which relies on the map
        /// rising along the line. Without a map it subtracts the line's source offset: offset 100,
        /// range 103 to 107 on a ten-character line gives 3 to 7.
        /// </summary>
        private static bool TryGetValueMatchSpan(string line, int lineSourceOffset,
                                                 int[] characterSources, int start, int end,
                                                 out int from, out int to) {
            from = 0;
            to = 0;
            if (characterSources != null && characterSources.Length != 0) {
                int count = Math.Min(line.Length, characterSources.Length);
                int firstCharacter = -1;
                for (int i = 0; i < count; i++) {
                    int source = characterSources[i];
                    if (source >= end)
                        break;
                    if (source < start)
                        continue;
                    if (firstCharacter < 0)
                        firstCharacter = i;
                    to = i + 1;
                }
                if (firstCharacter < 0) {
                    to = 0;
                    return false;
                }
                from = firstCharacter;
                return true;
            }
            // Both ends are clamped to the line, so a range only partly on this line yields the
            // overlapping part, and one wholly off it yields an empty span and false.
            from = Math.Max(0, Math.Min(line.Length, start - lineSourceOffset));
            to = Math.Max(0, Math.Min(line.Length, end - lineSourceOffset));
            return to > from;
        }

        /// <summary>
        /// Collects highlight spans for one display line of a row, marking the current match. It
        /// returns null when no search is active, the line is empty, the row is being edited, or
        /// nothing overlaps. The binary search below assumes the row's matches are sorted by Start.
        /// </summary>
        private List<(int From, int To, bool Current)> GetValueMatchSpans(
            int rowIndex, string line, int lineSourceOffset, int[] characterSources) {
            if (ValueMatches == null || rowIndex < 0 || rowIndex >= Rows.Count ||
                string.IsNullOrEmpty(line) || EditorVisible && EditingRow == rowIndex)
                return null;
            var row = Rows[rowIndex];
            var matches = row.ValueMatches;
            if (matches.Count == 0)
                return null;
            int lineStart, lineEnd;
            if (characterSources != null && characterSources.Length != 0) {
                lineStart = characterSources[0];
                // The line's source end is one past the source index of its last mapped character.
                lineEnd = characterSources[Math.Min(line.Length, characterSources.Length) - 1] + 1;
            }
            else {
                lineStart = lineSourceOffset;
                lineEnd = lineSourceOffset + line.Length;
            }
            // Binary search for the first match whose end lies after the line start; matches that
            // end earlier cannot touch this line.
            int cursor = 0, lowerBound = matches.Count;
            // First range whose end can reach this (possibly soft-wrapped) line.
            while (cursor < lowerBound) {
                int middle = (cursor + lowerBound) / 2;
                if (matches[middle].Start + matches[middle].Length <= lineStart)
                    cursor = middle + 1;
                else
                    lowerBound = middle;
            }
            // A span is marked current only when the current match belongs to this row and has an
            // equal range.
            var current = ValueMatchIndex < ValueMatches.Count && ReferenceEquals(ValueMatches[ValueMatchIndex].Row, row)
                ? ValueMatches[ValueMatchIndex].Range
                : (MelsaVel.Source.Service.QuerySearchRange?)null;
            List<(int, int, bool)> result = null;
            // Scanning stops at the first match that starts at or after the line end.
            for (int i = cursor; i < matches.Count && matches[i].Start < lineEnd; i++) {
                if (!TryGetValueMatchSpan(line, lineSourceOffset, characterSources,
                        matches[i].Start, matches[i].Start + matches[i].Length, out int from, out int to))
                    continue;
                (result ??= new List<(int, int, bool)>()).Add((from, to, current == matches[i]));
            }
            return result;
        }

        /// <summary>
        /// Turns a span into a pixel rectangle by measuring the text before it and the span itself
        /// in the DC's selected font. It is clamped horizontally to bounds and takes their full
        /// height.
        /// </summary>
        private static NativeMethods.Rect GetValueMatchRect(IntPtr dc, string line, int from, int to, Rectangle bounds) {
            int left = bounds.Left + MeasureTextWidth(dc, line.Substring(0, from));
            int right = left + MeasureTextWidth(dc, line.Substring(from, to - from));
            return new NativeMethods.Rect {
                Left = Math.Max(bounds.Left, Math.Min(bounds.Right, left)),
                Top = bounds.Top,
                Right = Math.Max(bounds.Left, Math.Min(bounds.Right, right)),
                Bottom = bounds.Bottom
            };
        }

        /// <summary>
        /// Paints span backgrounds: other matches get the highlight colour blended over the
        /// background by its alpha, and the current match gets its own solid colour. Both GDI
        /// brushes are deleted in finally, even if drawing throws.
        /// </summary>
        private static void FillValueMatches(IntPtr dc, string line, List<(int From, int To, bool Current)> spans,
                                             Rectangle bounds, System.Drawing.Color background) {
            var normal = NativeMethods.CreateSolidBrush(ColorRef(BlendColor(background,
                System.Drawing.Color.FromArgb(MatchHighlightColor.R, MatchHighlightColor.G, MatchHighlightColor.B),
                MatchHighlightColor.A / 255.0)));
            var current = NativeMethods.CreateSolidBrush(ColorRef(CurrentMatchHighlightColor));
            try {
                foreach (var span in spans) {
                    var rect = GetValueMatchRect(dc, line, span.From, span.To, bounds);
                    // Spans clamped to zero width lie outside the bounds and are skipped.
                    if (rect.Right > rect.Left)
                        NativeMethods.FillRect(dc, ref rect, span.Current ? current : normal);
                }
            }
            finally {
                NativeMethods.DeleteObject(normal);
                NativeMethods.DeleteObject(current);
            }
        }

        /// <summary>
        /// Redraws only the current match's text in its own colour on top of the already drawn
        /// line, then restores the normal text colour after each span.
        /// </summary>
        private static void DrawCurrentValueMatchText(IntPtr dc, string line, List<(int From, int To, bool Current)> spans,
                                                      Rectangle bounds, System.Drawing.Color textColor) {
            foreach (var span in spans) {
                if (!span.Current)
                    continue;
                var rect = GetValueMatchRect(dc, line, span.From, span.To, bounds);
                if (rect.Right <= rect.Left)
                    continue;
                string text = line.Substring(span.From, span.To - span.From);
                NativeMethods.SetTextColor(dc, ColorRef(CurrentMatchTextColor));
                NativeMethods.DrawText(dc, text, text.Length, ref rect,
                    DtNoPrefix | DtSingleLine);
                NativeMethods.SetTextColor(dc, ColorRef(textColor));
            }
        }

        /// <summary>
        /// Opens an editor that was requested before its row's document was ready. The request is
        /// dropped if the row index is gone, focus has moved elsewhere, or the row's Generation
        /// changed. It is left pending when the row needs a full document that is not yet a pretty
        /// display document or snapshot, or has neither document nor snapshot.
        /// </summary>
        private void CompletePendingEditorRequest() {
            int row = PendingEditingRow;
            if (row < 0 || row >= Rows.Count) {
                CancelPendingEditorRequest();
                return;
            }
            IntPtr focus = NativeMethods.GetFocus();
            // Focus still counts as unchanged on the host, on the editor, or on the native handle
            // recorded at request time as long as the WPF focused element is also the same.
            if (focus != NativeHandle && focus != EditorHandle && (focus != PendingEditingFocusHandle ||
                !ReferenceEquals(Keyboard.FocusedElement, PendingEditingWpfFocus))) {
                CancelPendingEditorRequest();
                return;
            }
            var target = Rows[row];
            if (target.Generation != PendingEditingGeneration)
            {
                CancelPendingEditorRequest();
                return;
            }
            if (target.RequiresFullDocument &&
                target.DisplayDocument?.IsPretty != true &&
                target.PendingDisplaySnapshot == null)
                return;
            if (target.DisplayDocument == null && target.PendingDisplaySnapshot == null)
                return;
            // The options are read first because CancelPendingEditorRequest clears them.
            bool selectAll = PendingEditingSelectAll;
            int? characterOffset = PendingEditingTargetCharacter;
            CancelPendingEditorRequest();
            BeginEditing(row, selectAll, characterOffset);
        }

        /// <summary>
        /// Clears every pending-request field; it does nothing when no row is pending.
        /// </summary>
        private void CancelPendingEditorRequest() {
            if (PendingEditingRow < 0)
                return;
            PendingEditingRow = -1;
            PendingEditingGeneration = 0;
            PendingEditingSelectAll = false;
            PendingEditingTargetCharacter = null;
            PendingEditingFocusHandle = IntPtr.Zero;
            PendingEditingWpfFocus = null;
        }

        /// <summary>
        /// Reduces an edit to one replacement by trimming the longest common prefix and then a
        /// common suffix. For example, "abcXdef" to "abcYZdef" gives prefix 3 and suffix 3, so
        /// offset 3, removeLength 1 and insertedText "YZ".
        /// </summary>
        private static void GetSingleReplacement(string before, string after, out int offset,
                                                 out int removeLength, out string insertedText) {
            int prefix = 0;
            int maximumPrefix = Math.Min(before.Length, after.Length);
            while (prefix < maximumPrefix && before[prefix] == after[prefix])
                prefix++;
            int suffix = 0;
            // The suffix is limited to the shorter length minus the prefix so it never overlaps
            // it; "aa" to "aaa" gives offset 2, removeLength 0 and insertedText "a".
            while (suffix < maximumPrefix - prefix &&
                   before[before.Length - suffix - 1] == after[after.Length - suffix - 1])
                suffix++;
            offset = prefix;
            removeLength = before.Length - prefix - suffix;
            insertedText = after.Substring(prefix, after.Length - prefix - suffix);
        }
    }
}
