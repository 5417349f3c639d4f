/*
 * Hosts a native grid window inside WPF and manages its presentation, its embedded Win32 EDIT
 * control for in-cell editing, and left-button hit testing. Presentation calls (DataChanged,
 * RefreshPresentation, Suspend/ResumePresentation) clamp scroll offsets, reposition the editor,
 * recompute a window region so the native window stays inside clipping WPF ancestors, and
 * invalidate for repaint. The editor is created once as a subclassed child window; its window
 * procedure routes undo, paste, key, mouse and focus messages to Owner and wraps text-changing
 * messages in Owner's edit history transactions. Geometry helpers turn pixel points into cells or
 * headers, and cells into clipped pixel rectangles, using the current offsets.
 * HandleLeftButtonDown uses these helpers in a fixed priority order to choose a drag mode and
 * capture the mouse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using Input = System.Windows.Input;
using Interop = System.Windows.Interop;

namespace MelsaVel.Source.Windows.Workspace.Control;

internal sealed partial class TableContentV4NativeHost : HwndHost
{
    /// <summary>
    /// True for Backspace, Insert, Delete, and the WPF Key range PageUp..Down, which covers PageUp,
    /// PageDown, End, Home and the four arrow keys.
    /// </summary>
    private static bool IsNativeEditorNavigationKey(Key key)
        => key == Key.Back
            || (key >= Key.PageUp && key <= Key.Down)
            || key == Key.Insert
            || key == Key.Delete;

    /// <summary>
    /// Windows reports AltGr as Ctrl+Alt. Checking that the right Alt key is down (high bit 0x8000
    /// of GetKeyState) separates AltGr from a real Ctrl+Alt chord.
    /// </summary>
    private static bool IsAltGrInput(ModifierKeys commandModifiers)
        => commandModifiers == (ModifierKeys.Control | ModifierKeys.Alt)
           && (NativeMethods.GetKeyState(VkRightMenu) & 0x8000) != 0;

    /// <summary>
    /// Decides whether a virtual key produces text. IME-processed and packet keys count as text
    /// without a lookup. For other keys, MapVirtualKey to a character is used, and the high bit it
    /// sets for dead keys is masked off so dead keys still count.
    /// </summary>
    private static bool IsCharacterInputKey(int virtualKey)
    {
        if (virtualKey == VkProcessKey || virtualKey == VkPacket)
            return true;

        return (NativeMethods.MapVirtualKey(virtualKey, MapVkToCharacter) & 0x7FFFFFFF) != 0u;
    }

    /// <summary>
    /// Only Ctrl, Alt and Windows are kept, so Shift alone still allows text input. AltGr is
    /// checked before the general modifier rejection, because its Ctrl+Alt bits would otherwise
    /// reject keys that type characters on layouts that use AltGr.
    /// </summary>
    internal static bool IsBrowsingTextInputKey(Key key, ModifierKeys modifiers)
    {
        var commandModifiers = modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows);
        if (IsAltGrInput(commandModifiers))
            return IsCharacterInputKey(KeyInterop.VirtualKeyFromKey(key));

        // Ctrl, Alt and Windows already have command meanings.
        if (commandModifiers != ModifierKeys.None)
            return false;

        return IsCharacterInputKey(KeyInterop.VirtualKeyFromKey(key));
    }

    /// <summary>
    /// While the native editor has keyboard focus, character messages are sent straight to it and
    /// reported as handled, so WPF does not process the same keystroke a second time.
    /// </summary>
    protected override bool TranslateCharCore(ref Interop.MSG message, ModifierKeys modifiers)
    {
        if (EditorVisible && EditorHandle != IntPtr.Zero
                          && NativeMethods.GetFocus() == EditorHandle)
        {
            NativeMethods.SendMessage(
                EditorHandle,
                message.message,
                message.wParam,
                message.lParam);
            return true;
        }

        return base.TranslateCharCore(ref message, modifiers);
    }

    /// <summary>
    /// Order matters: offsets are reset (and Owner told the horizontal offset is 0) before
    /// clamping, and the editor is moved only after offsets are final, so it sits over its cell at
    /// the new scroll position. The row header width is only recomputed once the native window
    /// exists.
    /// </summary>
    internal void DataChanged(bool resetScroll = false, bool clampOffsets = true)
    {
        CloseHeaderToolTip();
        if (resetScroll)
        {
            HorizontalOffset = 0;
            VerticalOffset = 0;
            Owner.NativeHorizontalOffsetChanged(0);
        }
        if (Handle != IntPtr.Zero)
            RefreshRowHeaderWidth();
        if (clampOffsets)
            ClampOffsets();
        PositionEditor();
        InvalidateGrid();
        Owner.NativeJumpDataChanged();
    }

    /// <summary>
    /// Does nothing before the native window is created. The clip region is applied at once and
    /// also queued at render priority, so ancestor layout that settles later in the same frame is
    /// picked up by a second pass.
    /// </summary>
    internal void RefreshPresentation()
    {
        if (Handle == IntPtr.Zero)
            return;

        CloseHeaderToolTip();
        RefreshDpiAndFont();
        ClampOffsets();
        PositionEditor();
        UpdateNativeClipRegion();
        QueueNativeClipRegionUpdate();
        InvalidateGrid();
    }

    /// <summary>
    /// Puts impossible values into the cached clip state, so the cache check in
    /// UpdateNativeClipRegion cannot match and the window region is always reapplied on resume.
    /// </summary>
    internal void ResumePresentation()
    {
        NativeClipRectangle = new System.Drawing.Rectangle(-1, -1, -1, -1);
        NativeClipClientWidth = -1;
        NativeClipClientHeight = -1;
        NativeClipInitialized = false;
        NativeClipActive = false;
        RefreshPresentation();
    }

    /// <summary>
    /// An open editor is restyled along with the grid, so its colors and font stay in step with the
    /// cells drawn around it.
    /// </summary>
    internal void RefreshColors()
    {
        if (Handle == IntPtr.Zero)
            return;

        CloseHeaderToolTip();
        if (EditorVisible)
            RefreshEditorPresentation();
        InvalidateGrid();
    }

    /// <summary>
    /// NativeClipUpdatePending collapses any number of requests into one dispatcher callback until
    /// that callback runs. No callback is queued once the dispatcher is shutting down.
    /// </summary>
    private void QueueNativeClipRegionUpdate()
    {
        if (Handle == IntPtr.Zero || NativeClipUpdatePending
                                  || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        NativeClipUpdatePending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            // The flag is cleared before the update, so a request made during or after this pass
            // queues a new one. The handle is checked again because the window may have been
            // destroyed while the callback waited.
            NativeClipUpdatePending = false;
            if (Handle != IntPtr.Zero)
                UpdateNativeClipRegion();
        }));
    }

    /// <summary>
    /// Computes the part of this element that its clipping ancestors leave visible, converts it to
    /// device pixels, and applies it as the Win32 window region. A native child window ignores WPF
    /// clipping, so without this it would draw over neighboring WPF content.
    /// </summary>
    private void UpdateNativeClipRegion()
    {
        if (Handle == IntPtr.Zero || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        var visibleBounds = new Rect(0, 0, ActualWidth, ActualHeight);
        // Each ancestor's own bounds (when ClipToBounds is set) and its Clip geometry bounds are
        // mapped into this element's coordinates and intersected. The walk stops early once
        // nothing is visible.
        for (DependencyObject? parent = VisualTreeHelper.GetParent(this);
             parent is not null && !visibleBounds.IsEmpty;
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is not UIElement parentElement)
                continue;

            try
            {
                var transform = parentElement.TransformToDescendant(this);
                if (parentElement.ClipToBounds)
                {
                    var parentBounds = new Rect(new Point(0, 0), parentElement.RenderSize);
                    visibleBounds.Intersect(transform.TransformBounds(parentBounds));
                }

                if (parentElement.Clip is not null)
                    visibleBounds.Intersect(transform.TransformBounds(parentElement.Clip.Bounds));
            }
            catch (InvalidOperationException)
            {
                // The ancestry is in flux; the next layout/presentation pass will recompute it.
            }
        }

        // TransformToDevice scales DIPs to device pixels. For example, at 144 DPI a DIP left edge
        // of 10.2 becomes 15.3 device pixels. With no composition target the identity matrix is
        // used.
        var dpiTransform = Matrix.Identity;
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is not null)
            dpiTransform = source.CompositionTarget.TransformToDevice;
        var deviceBounds = visibleBounds.IsEmpty ? Rect.Empty : Rect.Transform(visibleBounds, dpiTransform);

        // ClientWidth/ClientHeight may not be set yet, so the real client rectangle is read from
        // the window as a fallback. Without a usable size no region is set.
        int width = ClientWidth;
        int height = ClientHeight;
        if (width <= 0 || height <= 0)
        {
            if (NativeMethods.GetClientRect(Handle, out var clientRectangle))
            {
                width = Math.Max(0, clientRectangle.Right - clientRectangle.Left);
                height = Math.Max(0, clientRectangle.Bottom - clientRectangle.Top);
            }
        }
        if (width <= 0 || height <= 0)
            return;

        // Edges are rounded inward: left and top use ceiling, right and bottom use floor, so
        // partly covered pixels stay hidden. Values within 0.01 of an edge snap to it. Example:
        // 15.3 becomes 16, and a right edge of 399.995 in a 400-wide client snaps to 400. An empty
        // visible area yields a 0,0,0,0 region, which hides the window completely.
        int left = deviceBounds.IsEmpty || deviceBounds.Left <= 0.01
            ? 0
            : Math.Max(0, Math.Min(width, (int)Math.Ceiling(deviceBounds.Left)));
        int top = deviceBounds.IsEmpty || deviceBounds.Top <= 0.01
            ? 0
            : Math.Max(0, Math.Min(height, (int)Math.Ceiling(deviceBounds.Top)));
        int right = deviceBounds.IsEmpty
            ? 0
            : deviceBounds.Right >= width - 0.01
                ? width
                : Math.Max(left, Math.Min(width, (int)Math.Floor(deviceBounds.Right)));
        int bottom = deviceBounds.IsEmpty
            ? 0
            : deviceBounds.Bottom >= height - 0.01
                ? height
                : Math.Max(top, Math.Min(height, (int)Math.Floor(deviceBounds.Bottom)));
        var region = System.Drawing.Rectangle.FromLTRB(left, top, right, bottom);
        // Skips the native call when both the region and the client size match what was last
        // applied successfully.
        if (NativeClipInitialized && region == NativeClipRectangle
                                  && width == NativeClipClientWidth && height == NativeClipClientHeight)
        {
            return;
        }

        // With no clipping, a null region is passed to SetWindowRgn, which removes any earlier
        // region instead of setting one that covers the full client area.
        bool clipped = left != 0 || top != 0 || right != width || bottom != height;
        var windowRegion = clipped
            ? NativeMethods.CreateRectRgn(left, top, right, bottom)
            : IntPtr.Zero;
        if (clipped && windowRegion == IntPtr.Zero)
            return;
        // After SetWindowRgn succeeds, the system owns the region handle, so it is only deleted
        // here when the call fails. The cached state is left as it was on failure, so the next
        // pass tries again.
        if (NativeMethods.SetWindowRgn(Handle, windowRegion, true) == 0)
        {
            if (windowRegion != IntPtr.Zero)
                NativeMethods.DeleteObject(windowRegion);
            return;
        }

        NativeClipRectangle = region;
        NativeClipClientWidth = width;
        NativeClipClientHeight = height;
        NativeClipInitialized = true;
        NativeClipActive = clipped;
    }

    /// <summary>
    /// Scroll-bar repeat is stopped even without a window, because its timer does not depend on the
    /// handle. The editor is hidden without moving focus or repainting, since presentation is being
    /// suspended, and the back buffer is released.
    /// </summary>
    internal void SuspendPresentation()
    {
        StopScrollBarRepeat(true);
        if (Handle == IntPtr.Zero)
            return;

        CloseHeaderToolTip();
        if (EditorVisible)
            HideEditor(focusGrid: false, invalidateGrid: false);

        ReleaseBackBuffer();
    }

    internal void InvalidateGrid()
    {
        if (Handle != IntPtr.Zero)
        {
            // FullPaintPending lets InvalidateHeader skip its smaller invalidation while a full
            // repaint is already queued.
            FullPaintPending = true;
            // bErase=0: the back-buffer blit overwrites every pixel. Erasing
            // here forces a second full-surface write per frame -- the
            // dominant cost during vertical scroll.
            NativeMethods.InvalidateRect(Handle, IntPtr.Zero, false);
        }
    }

    /// <summary>
    /// Invalidates only the header strip, from x 0 to HeaderViewportWidth and y 0 to
    /// HeaderHeightPixels. It does nothing when a full paint is pending or the strip has no size.
    /// </summary>
    internal void InvalidateHeader()
    {
        if (Handle == IntPtr.Zero || FullPaintPending)
            return;
        int w = HeaderViewportWidth;
        if (w <= 0 || HeaderHeightPixels <= 0)
            return;
        var r = new NativeMethods.Rect { Left = 0, Top = 0, Right = w, Bottom = HeaderHeightPixels };
        NativeMethods.InvalidateRect(Handle, ref r, false);
    }

    internal void FocusGrid()
        => Owner.FocusGridInput();

    /// <summary>
    /// While the editor is visible, focus loss returns right after stopping scroll repeat and
    /// leaves the pointer and drag state as they are. Otherwise every pointer gesture is cancelled:
    /// auto-scroll, rectangular pointer, an active structure row reorder, and mouse capture if this
    /// window holds it.
    /// </summary>
    internal void GridKeyboardFocusLost()
    {
        StopScrollBarRepeat(true);
        if (EditorVisible)
            return;

        StopRowSelectionAutoScroll();
        Owner.NativeCancelRectangularPointer(true);

        if (Drag == DragMode.StructureRowReorder)
            CancelStructureRowReorder();
        Drag = DragMode.None;
        RectangularSelectionDragThresholdPassed = false;
        if (Handle != IntPtr.Zero && NativeMethods.GetCapture() == Handle)
            NativeMethods.ReleaseCapture();
    }

    internal void FocusEditor()
    {
        if (EditorVisible && EditorHandle != IntPtr.Zero)
            NativeMethods.SetFocus(EditorHandle);
    }

    /// <summary>
    /// Fails without changes when the editor was never created or the cell has no visible bounds.
    /// Styling and alignment are applied before the text is set and the window is shown. EM_SETSEL
    /// with 0 and -1 selects all text; otherwise start and end are both set to the text length,
    /// which puts the caret at the end.
    /// </summary>
    internal bool ShowEditor(int row, int column, string text, bool selectAll)
    {
        if (EditorHandle == IntPtr.Zero || !TryCellBounds(row, column, out var bounds))
            return false;
        RefreshEditorPresentation();
        ApplyEditorAlignment(column);
        NativeMethods.SetWindowText(EditorHandle, text ?? string.Empty);
        EditorVisible = true;
        PositionEditor(bounds);
        NativeMethods.ShowWindow(EditorHandle, SwShow);
        NativeMethods.SetFocus(EditorHandle);
        if (selectAll)
            NativeMethods.SendMessage(EditorHandle, EmSetSelection, IntPtr.Zero, new IntPtr(-1));
        else
        {
            int length = NativeMethods.GetWindowTextLength(EditorHandle);
            NativeMethods.SendMessage(EditorHandle, EmSetSelection, new IntPtr(length), new IntPtr(length));
        }
        InvalidateGrid();
        return true;
    }

    internal string EditorText
    {
        get
        {
            if (EditorHandle == IntPtr.Zero)
                return string.Empty;
            // Capacity is the text length plus one, leaving room for the terminating null that
            // GetWindowText writes.
            var buffer = new StringBuilder(NativeMethods.GetWindowTextLength(EditorHandle) + 1);
            NativeMethods.GetWindowText(EditorHandle, buffer, buffer.Capacity);
            return buffer.ToString();
        }
    }

    /// <summary>
    /// Both values are 0 when no editor window exists.
    /// </summary>
    internal void GetEditorSelection(out int start, out int end)
    {
        start = 0;
        end = 0;
        if (EditorHandle != IntPtr.Zero)
            NativeMethods.SendMessage(EditorHandle, EmGetSelection, out start, out end);
    }

    /// <summary>
    /// The selection is clamped to the new text, and the end is never before the start. Example:
    /// text "abc", start 5 and end 1 give start 3 and end 3.
    /// </summary>
    internal void SetEditorState(string text, int selectionStart, int selectionEnd)
    {
        if (EditorHandle == IntPtr.Zero)
            return;

        string value = text ?? string.Empty;
        NativeMethods.SetWindowText(EditorHandle, value);
        int start = Math.Max(0, Math.Min(value.Length, selectionStart));
        int end = Math.Max(start, Math.Min(value.Length, selectionEnd));
        NativeMethods.SendMessage(EditorHandle, EmSetSelection, new IntPtr(start), new IntPtr(end));
    }

    internal bool IsEditorFocused => EditorHandle != IntPtr.Zero && NativeMethods.GetFocus() == EditorHandle;
    internal bool IsEditorVisible => EditorVisible && EditorHandle != IntPtr.Zero;

    /// <summary>
    /// GetWindowThreadProcessId reports process id 0 for a window it cannot resolve. Such windows
    /// are treated as belonging to another process.
    /// </summary>
    private static bool IsCurrentProcessWindow(IntPtr window)
    {
        if (window == IntPtr.Zero)
            return false;

        NativeMethods.GetWindowThreadProcessId(window, out uint processId);
        return processId != 0 && processId == NativeMethods.GetCurrentProcessId();
    }

    internal void SelectAllEditorText()
    {
        if (EditorHandle != IntPtr.Zero)
            NativeMethods.SendMessage(EditorHandle, EmSetSelection, IntPtr.Zero, new IntPtr(-1));
    }

    internal void PasteEditorText()
    {
        if (EditorVisible && EditorHandle != IntPtr.Zero)
            NativeMethods.SendMessage(EditorHandle, WmPaste, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// EditorClosing is true while the editor hides and focus moves back to the grid. This tells
    /// EditorWindowProc's kill-focus handling that the focus loss comes from closing the editor,
    /// not from the user leaving it. The finally block clears the flag even if focusing throws.
    /// </summary>
    internal void HideEditor(bool focusGrid = true, bool invalidateGrid = true)
    {
        if (EditorHandle == IntPtr.Zero)
            return;
        EditorClosing = true;
        try
        {
            EditorVisible = false;
            NativeMethods.ShowWindow(EditorHandle, SwHide);
            if (focusGrid)
                Owner.FocusGridInput();
        }
        finally { EditorClosing = false; }
        if (invalidateGrid)
            InvalidateGrid();
    }

    /// <summary>
    /// Scrolls the least needed to show the cell. Example: a row height of 20 puts row 10 at
    /// 200..220. With BodyHeight 100 and VerticalOffset 50, the bottom (220) is past 150, so
    /// VerticalOffset becomes 120. The horizontal axis works the same way using layout column
    /// offsets.
    /// </summary>
    internal void EnsureCellVisible(int row, int column)
    {
        if (row < 0 || column < 0 || row >= Owner.Rows.Count || column >= Owner.Columns.Count)
            return;

        long previousVerticalOffset = VerticalOffset;
        long previousHorizontalOffset = HorizontalOffset;

        long top = (long)row * RowHeightPixels;
        long bottom = top + RowHeightPixels;
        if (top < VerticalOffset)
            VerticalOffset = top;
        else if (bottom > VerticalOffset + BodyHeight)
            VerticalOffset = bottom - BodyHeight;

        long left = LayoutOffsetPixels(column);
        long right = LayoutOffsetPixels(column + 1);
        if (left < HorizontalOffset)
            HorizontalOffset = left;
        else if (right > HorizontalOffset + BodyWidth)
            HorizontalOffset = right - BodyWidth;

        // The change is measured before clamping, and only the axis that moved reveals its overlay
        // scroll bar.
        bool offsetChanged = previousVerticalOffset != VerticalOffset
                             || previousHorizontalOffset != HorizontalOffset;
        ClampOffsets();
        PositionEditor();
        if (offsetChanged)
        {
            RevealOverlayScrollBars(
                vertical: previousVerticalOffset != VerticalOffset,
                horizontal: previousHorizontalOffset != HorizontalOffset);
        }
        InvalidateGrid();
    }

    /// <summary>
    /// Only points inside the body viewport can hit a cell. The point is converted into content
    /// space by adding the scroll offsets. For example, with a 40-pixel row header and
    /// HorizontalOffset 300, x 150 becomes content x 410. The row divisor is at least 1, and the
    /// row is capped at int.MaxValue before the range check.
    /// </summary>
    internal bool TryHitCell(int x, int y, out int row, out int column)
    {
        row = -1;
        column = -1;
        if (x < RowHeaderWidthPixels || x >= RowHeaderWidthPixels + BodyWidth
            || y < HeaderHeightPixels || y >= HeaderHeightPixels + BodyHeight)
            return false;

        long bodyX = HorizontalOffset + x - RowHeaderWidthPixels;
        long bodyY = VerticalOffset + y - HeaderHeightPixels;
        column = FindColumnAtPixelOffset(bodyX);
        row = (int)Math.Min(int.MaxValue, bodyY / Math.Max(1, RowHeightPixels));
        return row >= 0 && row < Owner.Rows.Count && column >= 0 && column < Owner.Columns.Count;
    }

    internal bool IsBodyViewportPoint(int x, int y)
        => x >= RowHeaderWidthPixels && x < RowHeaderWidthPixels + BodyWidth
                                     && y >= HeaderHeightPixels && y < HeaderHeightPixels + BodyHeight;

    /// <summary>
    /// The action hot spot is a strip at the right edge of the cell's visible bounds. It is
    /// CellActionHitWidthPixels wide, or narrower when the visible cell is narrower.
    /// </summary>
    private bool TryHitCellAction(int x, int y, int row, int column)
    {
        if (Owner.NativeCellAction(column) == TableContentV4CellAction.None
            || !TryCellBounds(row, column, out var bounds))
        {
            return false;
        }

        int hitWidth = Math.Min(bounds.Width, CellActionHitWidthPixels);
        return x >= bounds.Right - hitWidth && x < bounds.Right
               && y >= bounds.Top && y < bounds.Bottom;
    }

    /// <summary>
    /// Points right of the last column's end (the layout offset of Owner.Layout.Count) are
    /// rejected, so empty header space beyond the columns is not a header hit.
    /// </summary>
    internal bool TryHitHeader(int x, int y, out int column)
    {
        column = -1;
        if (y < 0 || y >= HeaderHeightPixels
                  || x < RowHeaderWidthPixels || x >= RowHeaderWidthPixels + BodyWidth)
        {
            return false;
        }

        long bodyX = HorizontalOffset + x - RowHeaderWidthPixels;
        long contentWidth = LayoutOffsetPixels(Owner.Layout.Count);
        if (bodyX < 0 || bodyX >= contentWidth)
            return false;
        column = FindColumnAtPixelOffset(bodyX);
        return column >= 0 && column < Owner.Columns.Count;
    }

    /// <summary>
    /// Converts device pixels to 96-DPI units, with the DPI floored at 1. Example: at 144 DPI,
    /// pixel 150 becomes 100 DIP.
    /// </summary>
    internal Point PixelsToDipPoint(int x, int y)
        => new(x * 96d / Math.Max(1, Dpi), y * 96d / Math.Max(1, Dpi));

    internal Point CellBottomLeftDip(int row, int column)
    {
        if (!TryCellBounds(row, column, out var bounds))
            return new Point(0, 0);
        return PixelsToDipPoint(bounds.Left, bounds.Bottom);
    }

    /// <summary>
    /// Returns the cell's rectangle in client pixels, clipped to the body viewport, so a partly
    /// scrolled-out cell gives only its visible part. A cell that is fully outside the viewport
    /// returns false. Values are computed in long before clamping, so large offsets do not overflow
    /// int.
    /// </summary>
    internal bool TryCellBounds(int row, int column, out System.Drawing.Rectangle bounds)
    {
        bounds = System.Drawing.Rectangle.Empty;
        if (row < 0 || row >= Owner.Rows.Count || column < 0 || column >= Owner.Columns.Count)
            return false;

        long rawLeft = (long)RowHeaderWidthPixels + LayoutOffsetPixels(column) - HorizontalOffset;
        long rawTop = (long)HeaderHeightPixels + (long)row * RowHeightPixels - VerticalOffset;
        int left = (int)Math.Max(RowHeaderWidthPixels, rawLeft);
        int top = (int)Math.Max(HeaderHeightPixels, rawTop);
        int right = (int)Math.Min(RowHeaderWidthPixels + BodyWidth,
            (long)RowHeaderWidthPixels + LayoutOffsetPixels(column + 1) - HorizontalOffset);
        int itemBottom = (int)Math.Min(HeaderHeightPixels + BodyHeight, rawTop + RowHeightPixels);
        int bottom = itemBottom;
        if (right <= left || bottom <= top)
            return false;

        bounds = System.Drawing.Rectangle.FromLTRB(left, top, right, bottom);
        return true;
    }

    /// <summary>
    /// Creates the editor once as a hidden 1x1 multiline EDIT child that scrolls automatically.
    /// ShowEditor later sizes and shows it. If creation fails, EditorHandle stays zero and every
    /// editor method does nothing.
    /// </summary>
    private void CreateEditor()
    {
        EditorHandle = NativeMethods.CreateWindowEx(
            0,
            "EDIT",
            string.Empty,
            WsChild | WsTabStop | EsLeft | EsAutoVScroll | EsAutoHScroll | EsMultiline,
            0,
            0,
            1,
            1,
            Handle,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero);
        if (EditorHandle == IntPtr.Zero)
            return;

        // EM_LIMITTEXT with 0 raises the text limit to the control's maximum.
        NativeMethods.SendMessage(EditorHandle, EmSetLimitText, IntPtr.Zero, IntPtr.Zero);
        // The delegate is kept in a field so the garbage collector does not collect it while the
        // native window still calls through its function pointer. The previous procedure is saved
        // so unhandled messages are passed on to it.
        EditorProc = EditorWindowProc;
        PreviousEditorProc = NativeMethods.SetWindowLongPtr(
            EditorHandle,
            GwlpWndProc,
            Marshal.GetFunctionPointerForDelegate(EditorProc));
        // A WM_SETFONT lParam of 1 makes the control redraw with the new font.
        if (NativeFont != IntPtr.Zero)
            NativeMethods.SendMessage(EditorHandle, WmSetFont, NativeFont, new IntPtr(1));
        RefreshEditorPresentation();
    }

    /// <summary>
    /// Subclass procedure for the editor. Branch order sets priority: undo, paste, wheel, keys
    /// Owner handles, and mouse presses Owner previews are handled before focus tracking. Every
    /// message not consumed reaches the original EDIT procedure through CallPreviousEditorProc.
    /// </summary>
    private IntPtr EditorWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WmGetDlgCode)
            return new IntPtr(WmGetDlgCode);
        if (msg == WmUndo || msg == EmUndo)
        {
            // The native edit control's own undo buffer may contain changes
            // this owner did not commit, so undo goes to the owner's history.
            bool performedOwnerUndo = Owner.NativeEditorUndoRequested();
            return performedOwnerUndo ? new IntPtr(1) : IntPtr.Zero;
        }
        if (msg == WmPaste)
        {
            // The edit control may evaluate CanUndo while inserting the
            // clipboard, before this wrapper receives its return value.
            Owner.NativeEditorHistoryTransactionStarting();
            try
            {
                // The owner's history transaction is open around the whole default paste. After
                // the text is inserted, the caret is corrected while the transaction is still
                // open.
                var pasteResult = CallPreviousEditorProc(hwnd, msg, wParam, lParam);
                PositionEditorCaretAfterPaste();
                return pasteResult;
            }
            finally { Owner.NativeEditorHistoryTransactionCompleted(); }
        }
        if (TryHandleWheelMessage(msg, wParam))
            return IntPtr.Zero;
        if (msg == WmKeyDown && Owner.TryHandleEditingKeyDown(wParam.ToInt32(), GetModifiers()))
            return IntPtr.Zero;
        if (msg == WmLButtonDown && Owner.RaiseNativePreviewPointerDown(MouseButton.Left))
            return IntPtr.Zero;
        if (msg == WmRButtonDown && Owner.RaiseNativePreviewPointerDown(MouseButton.Right))
            return IntPtr.Zero;
        // Middle presses never reach the EDIT control. When Owner's preview does not consume the
        // press, it opens quick look for the cell being edited.
        if (msg == WmMButtonDown)
        {
            // v4 owns middle clicks even when no context menu is open.
            if (!Owner.RaiseNativePreviewPointerDown(MouseButton.Middle))
                Owner.NativeShowQuickLook(Owner.EditingPosition);
            return IntPtr.Zero;
        }
        if (msg == WmXButtonDown)
        {
            // The high word of wParam is 1 for XBUTTON1. Any other value is treated as XBUTTON2.
            var xButton = HighWord(wParam) == 0x0001 ? MouseButton.XButton1 : MouseButton.XButton2;
            if (Owner.RaiseNativePreviewPointerDown(xButton))
                return IntPtr.Zero;
        }
        if (msg == WmSetFocus || msg == WmKillFocus)
            InvalidateGrid();
        // For WM_KILLFOCUS, wParam is the window gaining focus, or zero if unknown. Focus moving
        // to another process is reported at once. Otherwise the report is delayed to Input
        // priority, so focus has settled inside the app before Owner reacts. Null means the
        // destination could not be told.
        if (msg == WmKillFocus && EditorVisible && !EditorClosing)
        {
            bool? movedOutsideProcess = wParam == IntPtr.Zero
                ? null
                : !IsCurrentProcessWindow(wParam);
            if (movedOutsideProcess == true)
            {
                Owner.NativeEditorLeavingApplication();
            }
            else
            {
                Owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    Owner.NativeEditorLostFocus(movedOutsideProcess)));
            }
        }

        // A WM_KEYDOWN that TryHandleEditingKeyDown did not consume also ends up here, so any edit
        // made by the control's default key handling is recorded as part of the transaction.
        if (IsEditorTextMutationMessage(msg))
        {
            // A text mutation that bypasses higher editor helpers still
            // folds into this one edit subtransaction.
            Owner.NativeEditorHistoryTransactionStarting();
            try { return CallPreviousEditorProc(hwnd, msg, wParam, lParam); }
            finally { Owner.NativeEditorHistoryTransactionCompleted(); }
        }

        return CallPreviousEditorProc(hwnd, msg, wParam, lParam);
    }

    private static bool IsEditorTextMutationMessage(int msg)
        => msg == WmSetText
                                  || msg == WmKeyDown
                                  || msg == WmChar
                                  || msg == WmUniChar
                                  || msg == WmImeComposition
                                  || msg == WmImeChar
                                  || msg == WmCut
                                  || msg == WmClear
                                  || msg == EmReplaceSelection;

    /// <summary>
    /// Falls back to DefWindowProc if subclassing did not return a previous procedure.
    /// </summary>
    private IntPtr CallPreviousEditorProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        => PreviousEditorProc != IntPtr.Zero
            ? NativeMethods.CallWindowProc(PreviousEditorProc, hwnd, msg, wParam, lParam)
            : NativeMethods.DefWindowProc(hwnd, msg, wParam, lParam);

    /// <summary>
    /// Acts only when the caret sits collapsed at the very end of the text. If that end is the
    /// start of an empty last line, meaning the pasted text ended with a line break, the caret
    /// moves to the end of the line before it. Example: "a\r\nb\r\n" has length 6, its last line
    /// starts at 6, the previous line starts at 3 with length 1, so the caret moves to 4. Every
    /// path ends by scrolling the caret into view.
    /// </summary>
    private void PositionEditorCaretAfterPaste()
    {
        if (!EditorVisible || EditorHandle == IntPtr.Zero)
            return;
        int textLength = NativeMethods.GetWindowTextLength(EditorHandle);
        if (textLength <= 0)
            return;
        GetEditorSelection(out int selectionStart, out int selectionEnd);
        if (selectionStart != selectionEnd || selectionEnd != textLength)
            return;

        int line = NativeMethods.SendMessage(
            EditorHandle,
            EmLineFromCharacter,
            new IntPtr(-1),
            IntPtr.Zero).ToInt32();
        if (line <= 0)
        {
            NativeMethods.SendMessage(EditorHandle, EmScrollCaret, IntPtr.Zero, IntPtr.Zero);
            return;
        }

        int lineStart = NativeMethods.SendMessage(
            EditorHandle,
            EmLineIndex,
            new IntPtr(line),
            IntPtr.Zero).ToInt32();
        if (lineStart != textLength)
        {
            NativeMethods.SendMessage(EditorHandle, EmScrollCaret, IntPtr.Zero, IntPtr.Zero);
            return;
        }

        int previousLineStart = NativeMethods.SendMessage(
            EditorHandle,
            EmLineIndex,
            new IntPtr(line - 1),
            IntPtr.Zero).ToInt32();
        if (previousLineStart < 0)
        {
            NativeMethods.SendMessage(EditorHandle, EmScrollCaret, IntPtr.Zero, IntPtr.Zero);
            return;
        }

        int previousLength = NativeMethods.SendMessage(
            EditorHandle,
            EmLineLength,
            new IntPtr(previousLineStart),
            IntPtr.Zero).ToInt32();
        int caret = Math.Min(textLength, previousLineStart + Math.Max(0, previousLength));
        NativeMethods.SendMessage(EditorHandle, EmSetSelection, new IntPtr(caret), new IntPtr(caret));
        NativeMethods.SendMessage(EditorHandle, EmScrollCaret, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Regions are tested in a fixed priority order: reset corner, vertical then horizontal overlay
    /// scroll bars, column resize edge, header, cell (action strip, rectangular-selection resize
    /// handle, plain selection), structure reorder grip, then the row header. The first match
    /// handles the press and returns. Focus returns to the grid first, so an open edit loses focus
    /// before the click is handled.
    /// </summary>
    private void HandleLeftButtonDown(int x, int y)
    {
        CloseHeaderToolTip();
        Owner.FocusGridInput();
        if (Owner.CanShowResetColumnLayoutButton && CornerBounds.Contains(x, y))
        {
            Owner.NativeResetColumnWidths();
            return;
        }
        if (VerticalOverlayInteractive && VerticalScrollBounds.Contains(x, y))
        {
            if (VerticalDecrementButtonBounds.Contains(x, y))
                StartScrollBarRepeat(ScrollBarRepeatAction.VerticalLineDecrease);
            else if (VerticalIncrementButtonBounds.Contains(x, y))
                StartScrollBarRepeat(ScrollBarRepeatAction.VerticalLineIncrease);
            else
                BeginScrollDrag(DragMode.VerticalThumb, x, y);
            return;
        }
        if (HorizontalOverlayInteractive && HorizontalScrollBounds.Contains(x, y))
        {
            if (HorizontalDecrementButtonBounds.Contains(x, y))
                StartScrollBarRepeat(ScrollBarRepeatAction.HorizontalLineDecrease);
            else if (HorizontalIncrementButtonBounds.Contains(x, y))
                StartScrollBarRepeat(ScrollBarRepeatAction.HorizontalLineIncrease);
            else
                BeginScrollDrag(DragMode.HorizontalThumb, x, y);
            return;
        }

        if (TryBeginColumnResize(x, y))
        {
            NativeMethods.SetCapture(Handle);
            return;
        }

        // A header press records the column and press X, and captures the mouse. HeaderDragging
        // stays false until a later move decides the press has become a drag.
        if (TryHitHeader(x, y, out int headerColumn) && Owner.NativeBeginHeaderInteraction())
        {
            HoveredHeaderColumn = headerColumn;
            PendingHeaderColumn = headerColumn;
            HeaderDropColumn = headerColumn;
            HeaderPressX = x;
            HeaderDragging = false;
            NativeMethods.SetCapture(Handle);
            InvalidateHeader();
            return;
        }

        if (TryHitCell(x, y, out int row, out int column))
        {
            if (TryHitCellAction(x, y, row, column))
            {
                Owner.NativeOpenCellAction(row, column);
                return;
            }

            // A press on a resize handle of an existing rectangular selection starts resizing
            // right away, so the drag threshold counts as already passed.
            if (TryGetRectangularSelectionResizeMode(x, y, out var resizeMode)
                && Owner.NativeBeginRectangularResize(resizeMode))
            {
                Drag = DragMode.RectangularSelection;
                RowSelectionPointerX = x;
                RowSelectionPointerY = y;
                RectangularSelectionPressX = x;
                RectangularSelectionPressY = y;
                RectangularSelectionDragThresholdPassed = true;
                NativeMethods.SetCapture(Handle);
                return;
            }

            BeginCellSelection(row, column, x, y);
            return;
        }

        if (TryHitStructureReorderGrip(x, y, out row))
        {
            BeginStructureRowReorder(row, y);
            return;
        }

        // Row header presses outside any reorder grip select the whole row. The current selection
        // column is kept as the anchor column, or 0 when no column is current.
        if (x >= 0 && x < RowHeaderWidthPixels && y >= HeaderHeightPixels
            && y < HeaderHeightPixels + BodyHeight && TryRowAtDragPosition(y, out row))
        {
            int currentColumn = Owner.Selected.Current.Column;
            BeginRowSelection(row, currentColumn >= 0 ? currentColumn : 0);
        }
    }

    /// <summary>
    /// Owner may refuse the reorder, and then no state changes. A copy of the row list and the
    /// original index are saved before dragging, so the starting order is still known after rows
    /// move.
    /// </summary>
    private void BeginStructureRowReorder(int rowIndex, int y)
    {
        if (!Owner.NativeBeginStructureRowReorder(rowIndex))
            return;

        ClearStructureReorderTransition();
        StructureReorderRow = Owner.Rows[rowIndex];
        StructureReorderOriginalRows = new List<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface>(Owner.Rows);
        StructureReorderOriginalIndex = rowIndex;
        StructureReorderPressY = y;
        StructureReorderDragThresholdPassed = false;

        // Click and drag are one gesture: pointer-down selects the full row
        // immediately, while a later move must cross the Win32 drag threshold
        // before the authoritative row becomes a floating insertion.
        RowSelectionPointerX = 0;
        RowSelectionPointerY = y;
        Drag = DragMode.StructureRowReorder;
        NativeMethods.SetCapture(Handle);
        InvalidateGrid();
    }

    /// <summary>
    /// Capture and row-selection drag start only when Owner accepts the press.
    /// </summary>
    private void BeginRowSelection(int row, int column)
    {
        // Row-handle motion is row-first; the hidden cell anchor is therefore
        // unreachable without crossing a rendered row header.
        Owner.NativeResetRectangularSelection();
        if (!Owner.NativeLeftButtonDown(row, column, GetModifiers()))
            return;
        Drag = DragMode.RowSelection;
        NativeMethods.SetCapture(Handle);
    }

    /// <summary>
    /// When Owner selects on pointer-down, the drag becomes a rectangular selection that must still
    /// pass the drag threshold. When only an anchor was captured, anchor selection starts with the
    /// threshold already counted as passed. When neither happens, no drag starts and the mouse is
    /// not captured.
    /// </summary>
    private void BeginCellSelection(int row, int column, int x, int y)
    {
        bool selectOnPointerDown = Owner.NativeBeginCellPointer(
            row,
            column,
            GetModifiers(),
            out bool selectionAnchorCaptured);
        if (!selectOnPointerDown && !selectionAnchorCaptured)
            return;

        Drag = selectOnPointerDown ? DragMode.RectangularSelection : DragMode.RectangularAnchorSelection;
        RowSelectionPointerX = x;
        RowSelectionPointerY = y;
        RectangularSelectionPressX = x;
        RectangularSelectionPressY = y;
        RectangularSelectionDragThresholdPassed = !selectOnPointerDown;
        NativeMethods.SetCapture(Handle);
    }
}
