/*
 * Turns pointer input on the natively hosted table grid into column resizing, header reordering
 * and sorting, scroll-bar thumb dragging and repeat, row and rectangular selection with edge
 * auto-scroll, and drag reordering of structure rows with an eased slide. Press handlers record a
 * gesture in shared fields such as Drag, ResizingColumn, PendingHeaderColumn and the
 * StructureReorder* fields; HandleMouseMove advances the active gesture and HandleLeftButtonUp
 * resolves it, releases capture and calls back into Owner. Two timers keep scrolling while the
 * button is held, and every scroll goes through SetVerticalOffset or SetHorizontalOffset, which
 * clamp and repaint.
 */
using System;
using System.Diagnostics;
using System.Windows.Interop;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class TableContentV4NativeHost : HwndHost
    {
        private void HandleDoubleClick(int x, int y)
        {
            // The header tooltip is closed first so it never stays open over whatever the
            // double-click starts, whether a resize, an edit or an opened item.
            CloseHeaderToolTip();
            // A double-click on an interactive overlay scroll bar is handled as one more press, so
            // a fast second click still pages or grabs the thumb instead of being lost.
            if (VerticalOverlayInteractive && VerticalScrollBounds.Contains(x, y))
            {
                HandleLeftButtonDown(x, y);
                return;
            }
            if (HorizontalOverlayInteractive && HorizontalScrollBounds.Contains(x, y))
            {
                HandleLeftButtonDown(x, y);
                return;
            }
            // A double-click on a column border auto-fits the column. ResizingColumn is reset
            // because the first click of the pair may already have begun a border drag.
            if (Owner.CanUserResizeColumns && TryGetColumnResizeTarget(x, y, out int resizeColumn))
            {
                ResizingColumn = -1;
                Owner.AutoFitColumn(resizeColumn);
            }
            else if (TryHitHeader(x, y, out _))
            {
                // On a header the second click is handled as a normal press, so the same header
                // gesture starts again.
                HandleLeftButtonDown(x, y);
            }
            else if (TryHitCell(x, y, out int row, out int column))
            {
                // For Overview rows, a double-click on any cell except the "comment" column opens
                // the item; the "comment" column and every other row type fall through to in-place
                // editing.
                if (Owner.Type == MelsaVel.Source.Drivers.SQL.Interfaces.RowType.Overview
                    && Owner.Columns[column].Name != "comment")
                {
                    Owner.NativeOpenOverviewItem(row, column);
                    return;
                }
                Owner.NativeBeginEdit(row, column, null, false);
            }
        }

        /// <summary>
        /// Starts a border drag and records the pointer x and the column's starting width.
        /// HandleMouseMove later computes the new width from the distance travelled since this
        /// point.
        /// </summary>
        private bool TryBeginColumnResize(int x, int y)
        {
            if (!Owner.CanUserResizeColumns || !TryGetColumnResizeTarget(x, y, out int column))
            {
                return false;
            }
            ResizingColumn = column;
            ResizeStartX = x;
            ResizeStartWidth = LayoutWidthPixels(column);
            return true;
        }

        /// <summary>
        /// 命中区只覆盖列标题，并把目标边界收敛到左右相邻的两列。
        /// </summary>
        private bool TryGetColumnResizeTarget(int x, int y, out int resizeColumn)
        {
            // Only the header strip to the right of the row header counts. An empty column list
            // has no borders, so it returns false.
            resizeColumn = -1;
            if (y < 0
                || y >= HeaderHeightPixels
                || x < RowHeaderWidthPixels
                || x >= RowHeaderWidthPixels + BodyWidth
                || Owner.Columns.Count == 0)
            {
                return false;
            }

            // Turns the client x into a content x by adding the horizontal scroll offset and
            // removing the row header width. This finds the column under the pointer; its two
            // borders are the only candidates.
            long contentX = HorizontalOffset + x - RowHeaderWidthPixels;
            int left = FindColumnAtPixelOffset(contentX);
            if (left < 0)
            {
                return false;
            }

            int tolerance = Scale(4);
            long bestDistance = long.MaxValue;

            // Distance from the pointer to the right border of the column under it, in client
            // coordinates. Example: row header 40, offset 0, columns starting at 0, 100 and 200,
            // pointer at x=138. The pointer is in column 0, its right border is at 140 and the
            // distance is 2, so column 0 is resized if the tolerance is at least 2.
            long rightDistance = Math.Abs(LayoutOffsetPixels(left + 1) - HorizontalOffset + RowHeaderWidthPixels - x);
            if (rightDistance <= tolerance)
            {
                resizeColumn = left;
                bestDistance = rightDistance;
            }

            // The left border belongs to the previous column. It only wins when strictly closer
            // than the right border, so an exact tie goes to the column under the pointer.
            // Example: with the layout above and x=143, the pointer is in column 1 and its left
            // border at 140 is 3 away, so column 0 is resized.
            if (left > 0)
            {
                long leftDistance = Math.Abs(
                    LayoutOffsetPixels(left) - HorizontalOffset + RowHeaderWidthPixels - x);
                if (leftDistance <= tolerance && leftDistance < bestDistance)
                {
                    resizeColumn = left - 1;
                }
            }

            return resizeColumn >= 0;
        }

        /// <summary>
        /// A press on the track outside the thumb starts a repeating page step toward the pointer
        /// instead of a drag.
        /// </summary>
        private void BeginScrollDrag(DragMode mode, int x, int y)
        {
            System.Drawing.Rectangle thumb = mode == DragMode.VerticalThumb ? VerticalThumbBounds : HorizontalThumbBounds;
            if (!thumb.Contains(x, y))
            {
                if (mode == DragMode.VerticalThumb)
                {
                    StartScrollBarRepeat(y < thumb.Top ? ScrollBarRepeatAction.VerticalPageDecrease : ScrollBarRepeatAction.VerticalPageIncrease);
                }
                else
                {
                    StartScrollBarRepeat(x < thumb.Left ? ScrollBarRepeatAction.HorizontalPageDecrease : ScrollBarRepeatAction.HorizontalPageIncrease);
                }
                return;
            }
            Drag = mode;
            // Keeps the distance between the pointer and the thumb's leading edge, so the thumb
            // does not jump to the pointer when the drag starts.
            DragThumbGrabOffset = mode == DragMode.VerticalThumb ? y - thumb.Top : x - thumb.Left;
            // Capturing the mouse keeps move and button-up messages coming when the pointer leaves
            // the window during the drag.
            NativeMethods.SetCapture(Handle);
            InvalidateGrid();
        }

        private void HandleMouseMove(int x, int y)
        {
            UpdateOverlayPointer(x, y);
            // The corner hover flag only changes, and the header only repaints, when the hover
            // state actually flips.
            bool newCornerHovered = Owner.CanShowResetColumnLayoutButton && CornerBounds.Contains(x, y);
            if (newCornerHovered != CornerHovered)
            {
                CornerHovered = newCornerHovered;
                InvalidateHeader();
            }

            int newHeaderHoverColumn = -1;
            // Header hover is suppressed during any header gesture, border drag or scroll drag,
            // and over a resize border, so the border cursor and the hover highlight never show
            // together. With no match the hovered column is -1.
            if (PendingHeaderColumn < 0
                && ResizingColumn < 0
                && Drag == DragMode.None
                && !(Owner.CanUserResizeColumns && TryGetColumnResizeTarget(x, y, out _))
                && TryHitHeader(x, y, out int headerHoverColumn))
            {
                newHeaderHoverColumn = headerHoverColumn;
            }

            if (newHeaderHoverColumn != HoveredHeaderColumn)
            {
                HoveredHeaderColumn = newHeaderHoverColumn;
                // A tooltip is scheduled whenever the hovered column changes, including to -1.
                ScheduleHeaderToolTip(newHeaderHoverColumn);
                InvalidateHeader();
            }
            UpdateBinaryPreviewHover(x, y);

            // During a border drag the width follows the pointer from its starting width and never
            // goes below Scale(40). Example: start width 120 at x=300; at x=250 the width becomes
            // 70; at x=150 the raw value of -30 is raised to Scale(40).
            if (ResizingColumn >= 0)
            {
                Owner.SetColumnWidth(ResizingColumn, PixelsToLayoutWidth(Math.Max(
                    Scale(40),
                    ResizeStartWidth + x - ResizeStartX)));
                return;
            }

            // A pressed header turns into a reorder drag only once the pointer has moved
            // horizontally at least Scale(4) and the owner allows reordering. Until then the press
            // is still treated as a click for sorting.
            if (PendingHeaderColumn >= 0)
            {
                if (Owner.CanUserReorderColumns
                    && !HeaderDragging
                    && Math.Abs(x - HeaderPressX) >= Scale(4))
                {
                    HeaderDragging = true;
                }
                if (HeaderDragging)
                {
                    // Near either edge of the body the header drag scrolls Scale(24) per mouse
                    // move. This only happens while the mouse moves, because no timer drives it.
                    int autoScrollMargin = Scale(12);
                    if (x < RowHeaderWidthPixels + autoScrollMargin)
                    {
                        SetHorizontalOffset(HorizontalOffset - Scale(24));
                    }
                    else if (x > RowHeaderWidthPixels + BodyWidth - autoScrollMargin)
                    {
                        SetHorizontalOffset(HorizontalOffset + Scale(24));
                    }
                    if (TryColumnAtDragPosition(x, out int target)
                        && target != HeaderDropColumn)
                    {
                        HeaderDropColumn = target;
                        InvalidateHeader();
                    }
                }
                return;
            }

            // Thumb position maps linearly onto the scroll range. Example: track 200, thumb 40,
            // travel 160, max offset 8000; a thumb top of 80 gives offset 4000. A travel of at
            // least 1 avoids division by zero when the thumb fills the track.
            if (Drag == DragMode.VerticalThumb)
            {
                var track = VerticalScrollTrackBounds;
                System.Drawing.Rectangle thumb = VerticalThumbBounds;
                int travel = Math.Max(1, track.Height - thumb.Height);
                long maxOffset = MaxVerticalOffset;
                int desiredTop = Math.Max(0, Math.Min(travel, y - track.Top - DragThumbGrabOffset));
                // The product is a long because maxOffset is a long, so large offsets do not
                // overflow int.
                SetVerticalOffset(desiredTop * maxOffset / travel);
            }
            else if (Drag == DragMode.HorizontalThumb)
            {
                var track = HorizontalScrollTrackBounds;
                System.Drawing.Rectangle thumb = HorizontalThumbBounds;
                int travel = Math.Max(1, track.Width - thumb.Width);
                long maxOffset = MaxHorizontalOffset;
                int desiredLeft = Math.Max(0, Math.Min(travel, x - track.Left - DragThumbGrabOffset));
                SetHorizontalOffset(desiredLeft * maxOffset / travel);
            }
            else if (Drag == DragMode.StructureRowReorder && StructureReorderRow != null)
            {
                // The pointer is stored so the auto-scroll timer can use it between mouse moves.
                RowSelectionPointerX = x;
                RowSelectionPointerY = y;
                // A row drag only starts after the pointer has moved Scale(4) vertically, so a
                // plain click on a grip never reorders.
                if (!StructureReorderDragThresholdPassed)
                {
                    if (Math.Abs(y - StructureReorderPressY) < Scale(4))
                    {
                        return;
                    }
                    StructureReorderDragThresholdPassed = true;
                }
                // Outside the body the timer takes over. One tick runs at once so scrolling starts
                // without waiting a full timer interval.
                if (IsOutsideRowSelectionViewport(y))
                {
                    if (!RowSelectionAutoScrollTimer.IsEnabled)
                    {
                        RowSelectionAutoScrollTimer.Start();
                        AutoScrollRowSelection(this, EventArgs.Empty);
                    }
                    return;
                }
                StopRowSelectionAutoScroll();
                PreviewStructureRowReorderAtPointer(y);
            }
            else if ((Drag == DragMode.RowSelection || Drag == DragMode.RectangularSelection)
                && Owner.Rows.Count > 0
                && Owner.Columns.Count > 0)
            {
                // Row selection has no movement threshold. Rectangular selection waits until
                // either axis moves Scale(4) from the press point.
                RowSelectionPointerX = x;
                RowSelectionPointerY = y;
                if (Drag == DragMode.RectangularSelection && !RectangularSelectionDragThresholdPassed)
                {
                    int threshold = Scale(4);
                    if (Math.Abs(x - RectangularSelectionPressX) < threshold
                        && Math.Abs(y - RectangularSelectionPressY) < threshold)
                    {
                        return;
                    }
                    RectangularSelectionDragThresholdPassed = true;
                }

                if (IsOutsideSelectionViewport(x, y))
                {
                    if (!RowSelectionAutoScrollTimer.IsEnabled)
                    {
                        RowSelectionAutoScrollTimer.Start();
                        AutoScrollRowSelection(this, EventArgs.Empty);
                    }
                    return;
                }
                StopRowSelectionAutoScroll();
                ExtendSelectionAtPointer(x, y);
            }
        }

        /// <summary>
        /// The gesture state is read into locals first because the cleanup below clears Drag and
        /// the reorder fields before any Owner callback runs. Those callbacks therefore see no
        /// active drag.
        /// </summary>
        private void HandleLeftButtonUp()
        {
            // Scroll-bar repeat is stopped without its own capture release; capture is released
            // further down for every gesture.
            StopScrollBarRepeat(false);
            StopRowSelectionAutoScroll();
            bool finishedRectangularPointer = Drag == DragMode.RectangularSelection;
            var finishedStructureReorderRow = Drag == DragMode.StructureRowReorder
                ? StructureReorderRow
                : null;
            // A reorder is committed only if the drag passed its threshold and the row's index in
            // Owner.ResRows differs from where it started.
            bool committedStructureReorder = Drag == DragMode.StructureRowReorder
                && StructureReorderDragThresholdPassed
                && finishedStructureReorderRow != null
                && Owner.ResRows.IndexOf(finishedStructureReorderRow) != StructureReorderOriginalIndex;
            bool finishedPendingHeaderGesture = PendingHeaderColumn >= 0;
            if (finishedPendingHeaderGesture)
            {
                int pressedColumn = PendingHeaderColumn;
                int dropColumn = HeaderDropColumn;
                bool dragging = HeaderDragging;
                ClearHeaderGesture();
                // A drag onto a different column moves the column. A release without dragging
                // counts as a click and cycles the sort. A drag that returns to its own column
                // only repaints the header.
                if (dragging && dropColumn >= 0 && dropColumn != pressedColumn)
                {
                    Owner.NativeMoveColumn(pressedColumn, dropColumn);
                    HoveredHeaderColumn = dropColumn;
                }
                else if (!dragging)
                {
                    Owner.NativeCycleColumnSort(pressedColumn);
                }
                else
                {
                    InvalidateHeader();
                }
            }
            // The grid is repainted only when a Drag gesture was active; header gestures repaint
            // through their own branches.
            bool changed = Drag != DragMode.None;
            Drag = DragMode.None;
            SettleOverlayScrollBarsAfterDrag();
            RectangularSelectionDragThresholdPassed = false;
            ClearStructureRowReorder();
            ResizingColumn = -1;
            if (Handle != IntPtr.Zero && NativeMethods.GetCapture() == Handle)
            {
                NativeMethods.ReleaseCapture();
            }
            if (finishedRectangularPointer)
            {
                Owner.NativeFinishRectangularPointer();
            }
            if (committedStructureReorder)
            {
                Owner.NativeCommitStructureRowReorder(finishedStructureReorderRow!);
            }
            if (changed)
            {
                InvalidateGrid();
            }
        }

        /// <summary>
        /// Bottom is exclusive. With no body height this returns false, so an empty body never
        /// triggers auto-scroll.
        /// </summary>
        private bool IsOutsideRowSelectionViewport(int y)
        {
            int bodyTop = HeaderHeightPixels;
            int bodyBottom = HeaderHeightPixels + BodyHeight;
            return BodyHeight > 0 && (y < bodyTop || y >= bodyBottom);
        }

        /// <summary>
        /// Only rectangular selection also scrolls horizontally; row selection and row reordering
        /// only check the vertical edges.
        /// </summary>
        private bool IsOutsideSelectionViewport(int x, int y)
        {
            if (IsOutsideRowSelectionViewport(y))
            {
                return true;
            }
            return Drag == DragMode.RectangularSelection
                && BodyWidth > 0
                && (x < RowHeaderWidthPixels || x >= RowHeaderWidthPixels + BodyWidth);
        }

        /// <summary>
        /// Timer tick that keeps scrolling while a selection or row drag has the pointer outside
        /// the body. It stops itself when no such drag is active, capture is lost, or the pointer
        /// is back inside.
        /// </summary>
        private void AutoScrollRowSelection(object? sender, EventArgs e)
        {
            if (Drag != DragMode.RowSelection
                && Drag != DragMode.RectangularSelection
                && Drag != DragMode.StructureRowReorder
                || Handle == IntPtr.Zero
                || NativeMethods.GetCapture() != Handle
                || !IsOutsideSelectionViewport(RowSelectionPointerX, RowSelectionPointerY))
            {
                StopRowSelectionAutoScroll();
                return;
            }

            // Vertical speed grows with how far the pointer is past the edge, starting from a
            // quarter row and capped at two rows. Example: row height 24 gives step 6 and cap 48.
            // A pointer 40 px above the body scrolls 6+10=16 px per tick; at 200 px it computes 56
            // and is capped at 48.
            int verticalStep = Math.Max(1, RowHeightPixels / 4);
            int verticalMaxStep = Math.Max(verticalStep, RowHeightPixels * 2);
            long beforeVerticalOffset = VerticalOffset;
            long beforeHorizontalOffset = HorizontalOffset;
            int bodyTop = HeaderHeightPixels;
            int bodyBottom = HeaderHeightPixels + BodyHeight;
            if (RowSelectionPointerY < bodyTop || RowSelectionPointerY >= bodyBottom)
            {
                long direction = RowSelectionPointerY < bodyTop ? -1 : 1;
                // Below the body the first pixel at bodyBottom already counts as an overshoot of
                // 1, matching the exclusive bottom edge.
                int overshoot = direction < 0
                    ? bodyTop - RowSelectionPointerY
                    : RowSelectionPointerY - bodyBottom + 1;
                int speed = Math.Min(verticalMaxStep, verticalStep + Math.Max(0, overshoot) / 4);
                SetVerticalOffset(VerticalOffset + direction * speed);
            }

            if (Drag == DragMode.RectangularSelection)
            {
                int bodyLeft = RowHeaderWidthPixels;
                int bodyRight = RowHeaderWidthPixels + BodyWidth;
                if (RowSelectionPointerX < bodyLeft || RowSelectionPointerX >= bodyRight)
                {
                    long direction = RowSelectionPointerX < bodyLeft ? -1 : 1;
                    int overshoot = direction < 0
                        ? bodyLeft - RowSelectionPointerX
                        : RowSelectionPointerX - bodyRight + 1;
                    // Horizontal speed starts at Scale(8) and adds a third of the overshoot,
                    // capped at Scale(48). Example, with Scale(8)=8 and Scale(48)=48: an overshoot
                    // of 30 gives 18 px, and 300 gives 108, capped to 48.
                    int horizontalMaxStep = Math.Min(
                        Math.Max(Scale(8), Scale(48)),
                        Scale(8) + Math.Max(0, overshoot) / 3);
                    SetHorizontalOffset(HorizontalOffset + direction * horizontalMaxStep);
                }
            }

            // After scrolling, the row preview or the selection is extended to the row and column
            // now under the clamped pointer, so the selection follows the content.
            if (Drag == DragMode.StructureRowReorder)
            {
                PreviewStructureRowReorderAtPointer(RowSelectionPointerY);
            }
            else
            {
                ExtendSelectionAtPointer(RowSelectionPointerX, RowSelectionPointerY);
            }
            // If neither offset moved, the grid is at its scroll limit, so the timer stops instead
            // of ticking with no effect.
            if (VerticalOffset == beforeVerticalOffset && HorizontalOffset == beforeHorizontalOffset)
            {
                StopRowSelectionAutoScroll();
            }
        }

        private void ExtendSelectionAtPointer(int x, int y)
        {
            // Both lookups clamp the pointer into the body, so a pointer past an edge extends to
            // the first or last visible row or column.
            if (TryRowAtDragPosition(y, out int row) && TryColumnAtDragPosition(x, out int column))
            {
                if (Drag == DragMode.RectangularSelection)
                {
                    Owner.NativeUpdateRectangularPointer(row, column);
                }
                else
                {
                    Owner.NativeExtendRowSelection(row, column);
                }
            }
        }

        private bool TryGetRectangularSelectionResizeMode(int x, int y, out TableContentV4RectangularDragMode mode)
        {
            mode = TableContentV4RectangularDragMode.None;
            TableContentV4RectangularSelectionState selection = Owner.NativeRectangularSelectionState;
            if (!selection.HasSelection
                || x < RowHeaderWidthPixels
                || x >= RowHeaderWidthPixels + BodyWidth
                || y < HeaderHeightPixels
                || y >= HeaderHeightPixels + BodyHeight)
            {
                return false;
            }

            // Converts the selection's column and row range into client pixels. Right and bottom
            // are the last pixel inside the selection, hence the -1. The long casts keep row index
            // times row height from overflowing int.
            long left = RowHeaderWidthPixels + LayoutOffsetPixels(selection.Left) - HorizontalOffset;
            long right = RowHeaderWidthPixels + LayoutOffsetPixels(selection.Right + 1) - HorizontalOffset - 1;
            long top = HeaderHeightPixels + (long)selection.Top * RowHeightPixels - VerticalOffset;
            long bottom = HeaderHeightPixels + (long)(selection.Bottom + 1) * RowHeightPixels - VerticalOffset - 1;
            int tolerance = Scale(6);
            long contentLeft = RowHeaderWidthPixels;
            long contentTop = HeaderHeightPixels;
            long contentRight = contentLeft + BodyWidth;
            long contentBottom = contentTop + BodyHeight;

            // An edge counts only if it is visible inside the body and the pointer is within
            // Scale(6) of it and within its span widened by the same tolerance.
            bool nearVerticalLeft = left >= contentLeft
                && left < contentRight
                && Math.Abs(x - left) <= tolerance
                && y >= top - tolerance
                && y <= bottom + tolerance;
            bool nearVerticalRight = right >= contentLeft
                && right < contentRight
                && Math.Abs(x - right) <= tolerance
                && y >= top - tolerance
                && y <= bottom + tolerance;
            bool nearHorizontalTop = top >= contentTop
                && top < contentBottom
                && Math.Abs(y - top) <= tolerance
                && x >= left - tolerance
                && x <= right + tolerance;
            bool nearHorizontalBottom = bottom >= contentTop
                && bottom < contentBottom
                && Math.Abs(y - bottom) <= tolerance
                && x >= left - tolerance
                && x <= right + tolerance;

            // Top outranks bottom and left outranks right when picking a corner. For a single
            // side, right is checked before left, so a narrow selection whose two sides overlap
            // resizes from the right.
            mode = nearHorizontalTop
                ? nearVerticalLeft ? TableContentV4RectangularDragMode.ResizeTopLeft :
                    nearVerticalRight ? TableContentV4RectangularDragMode.ResizeTopRight :
                    TableContentV4RectangularDragMode.ResizeTop
                : nearHorizontalBottom
                    ? nearVerticalLeft ? TableContentV4RectangularDragMode.ResizeBottomLeft :
                        nearVerticalRight ? TableContentV4RectangularDragMode.ResizeBottomRight :
                        TableContentV4RectangularDragMode.ResizeBottom
                    : nearVerticalRight
                        ? TableContentV4RectangularDragMode.ResizeRight
                        : nearVerticalLeft
                            ? TableContentV4RectangularDragMode.ResizeLeft
                            : TableContentV4RectangularDragMode.None;
            return mode != TableContentV4RectangularDragMode.None;
        }

        private void StopRowSelectionAutoScroll()
        {
            if (RowSelectionAutoScrollTimer.IsEnabled)
            {
                RowSelectionAutoScrollTimer.Stop();
            }
        }

        /// <summary>
        /// Any earlier repeat is stopped, then the action runs once immediately so a single click
        /// scrolls at least one step.
        /// </summary>
        private void StartScrollBarRepeat(ScrollBarRepeatAction action)
        {
            StopScrollBarRepeat(false);
            ActiveScrollBarRepeatAction = action;
            ExecuteScrollBarRepeat(action);
            // Without a window handle, or when capture cannot be taken, only that first step
            // happens and no timer starts.
            if (Handle == IntPtr.Zero)
            {
                ActiveScrollBarRepeatAction = ScrollBarRepeatAction.None;
                return;
            }
            NativeMethods.SetCapture(Handle);
            if (NativeMethods.GetCapture() != Handle)
            {
                ActiveScrollBarRepeatAction = ScrollBarRepeatAction.None;
                return;
            }
            // The first tick waits ScrollBarRepeatDelay; RepeatScrollBar switches to
            // ScrollBarRepeatInterval for every later tick.
            ScrollBarRepeatTimer.Interval = ScrollBarRepeatDelay;
            ScrollBarRepeatTimer.Start();
        }

        private void RepeatScrollBar(object? sender, EventArgs e)
        {
            ScrollBarRepeatAction action = ActiveScrollBarRepeatAction;
            // The repeat ends, releasing capture, once the left button is up (the high bit of
            // GetKeyState for VK_LBUTTON is clear), capture is lost, or the cursor position cannot
            // be read.
            if (action == ScrollBarRepeatAction.None
                || Handle == IntPtr.Zero
                || NativeMethods.GetCapture() != Handle
                || (NativeMethods.GetKeyState(1) & 0x8000) == 0
                || !NativeMethods.GetCursorPos(out NativeMethods.Point point)
                || !NativeMethods.ScreenToClient(Handle, ref point))
            {
                StopScrollBarRepeat(true);
                return;
            }
            ScrollBarRepeatTimer.Interval = ScrollBarRepeatInterval;
            // When the pointer has moved off the button or page area the timer keeps running but
            // does nothing, so moving back resumes the repeat.
            if (CanRepeatScrollBarAtPointer(action, point.X, point.Y))
            {
                ExecuteScrollBarRepeat(action);
            }
        }

        /// <summary>
        /// Page actions compare against the thumb's current position, so paging toward the pointer
        /// stops once the thumb reaches it.
        /// </summary>
        private bool CanRepeatScrollBarAtPointer(ScrollBarRepeatAction action, int x, int y)
            => action switch
            {
                ScrollBarRepeatAction.VerticalLineDecrease => VerticalDecrementButtonBounds.Contains(x, y),
                ScrollBarRepeatAction.VerticalLineIncrease => VerticalIncrementButtonBounds.Contains(x, y),
                ScrollBarRepeatAction.HorizontalLineDecrease => HorizontalDecrementButtonBounds.Contains(x, y),
                ScrollBarRepeatAction.HorizontalLineIncrease => HorizontalIncrementButtonBounds.Contains(x, y),
                ScrollBarRepeatAction.VerticalPageDecrease => VerticalScrollTrackBounds.Contains(x, y) && y < VerticalThumbBounds.Top,
                ScrollBarRepeatAction.VerticalPageIncrease => VerticalScrollTrackBounds.Contains(x, y) && y >= VerticalThumbBounds.Bottom,
                ScrollBarRepeatAction.HorizontalPageDecrease => HorizontalScrollTrackBounds.Contains(x, y) && x < HorizontalThumbBounds.Left,
                ScrollBarRepeatAction.HorizontalPageIncrease => HorizontalScrollTrackBounds.Contains(x, y) && x >= HorizontalThumbBounds.Right,
                _ => false
            };

        /// <summary>
        /// A line step is one row vertically or Scale(24) horizontally; a page step is the visible
        /// body height or width. Clamping happens in the setters.
        /// </summary>
        private void ExecuteScrollBarRepeat(ScrollBarRepeatAction action)
        {
            switch (action)
            {
                case ScrollBarRepeatAction.VerticalLineDecrease:
                    ScrollVertical(-RowHeightPixels);
                    break;
                case ScrollBarRepeatAction.VerticalLineIncrease:
                    ScrollVertical(RowHeightPixels);
                    break;
                case ScrollBarRepeatAction.HorizontalLineDecrease:
                    ScrollHorizontal(-Scale(24));
                    break;
                case ScrollBarRepeatAction.HorizontalLineIncrease:
                    ScrollHorizontal(Scale(24));
                    break;
                case ScrollBarRepeatAction.VerticalPageDecrease:
                    ScrollVertical(-BodyHeight);
                    break;
                case ScrollBarRepeatAction.VerticalPageIncrease:
                    ScrollVertical(BodyHeight);
                    break;
                case ScrollBarRepeatAction.HorizontalPageDecrease:
                    ScrollHorizontal(-BodyWidth);
                    break;
                case ScrollBarRepeatAction.HorizontalPageIncrease:
                    ScrollHorizontal(BodyWidth);
                    break;
            }
        }

        /// <summary>
        /// The interval is reset to the delay so the next repeat again waits before repeating.
        /// Capture is released only on request and only if a repeat was active.
        /// </summary>
        private void StopScrollBarRepeat(bool releaseCapture)
        {
            bool wasActive = ActiveScrollBarRepeatAction != ScrollBarRepeatAction.None;
            ActiveScrollBarRepeatAction = ScrollBarRepeatAction.None;
            ScrollBarRepeatTimer.Stop();
            ScrollBarRepeatTimer.Interval = ScrollBarRepeatDelay;
            if (releaseCapture
                && wasActive
                && Handle != IntPtr.Zero
                && NativeMethods.GetCapture() == Handle)
            {
                NativeMethods.ReleaseCapture();
            }
        }

        private void ScrollVertical(long delta)
        {
            SetVerticalOffset(VerticalOffset + delta);
        }

        private void ScrollHorizontal(long delta)
        {
            SetHorizontalOffset(HorizontalOffset + delta);
        }

        /// <summary>
        /// Maps y to a row after clamping it into the body. Example: offset 100, row height 20,
        /// pointer 35 px below the body top gives 135/20 = row 6. The result is capped at the last
        /// row, and a row height of 0 is treated as 1.
        /// </summary>
        private bool TryRowAtDragPosition(int y, out int row)
        {
            row = -1;
            if (Owner.Rows.Count == 0 || BodyHeight <= 0)
            {
                return false;
            }

            int bodyTop = HeaderHeightPixels;
            int bodyBottom = HeaderHeightPixels + BodyHeight;
            int target = Math.Max(bodyTop, Math.Min(bodyBottom - 1, y));
            long relative = VerticalOffset + target - bodyTop;
            row = (int)Math.Min(Owner.Rows.Count - 1L, relative / Math.Max(1, RowHeightPixels));
            return row >= 0;
        }

        /// <summary>
        /// A grip hit needs visible, enabled reorder handles, a pointer in the row-header column
        /// inside the body, and an existing row that is not pending insert.
        /// </summary>
        private bool TryHitStructureReorderGrip(int x, int y, out int row)
        {
            row = -1;
            if (!Owner.ShowsStructureRowReorderHandles
                || Owner.StructureRowReorderIsDisabled
                || x < 0 || x >= RowHeaderWidthPixels
                || y < HeaderHeightPixels
                || y >= HeaderHeightPixels + BodyHeight
                || !TryRowAtDragPosition(y, out row))
            {
                return false;
            }
            return row >= 0 && row < Owner.Rows.Count && !Owner.Rows[row].WillInsert;
        }

        private void PreviewStructureRowReorderAtPointer(int y)
        {
            if (StructureReorderRow == null || !TryRowAtDragPosition(y, out int target))
            {
                return;
            }

            // Rows and their current animated offsets are captured before the preview reorders
            // them, so a new slide starts from where each row is drawn right now.
            var beforeRows = new System.Collections.Generic.List<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface>(Owner.Rows);
            var currentOffsets = new System.Collections.Generic.Dictionary<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface, int>();
            foreach (MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row in beforeRows)
            {
                currentOffsets[row] = StructureReorderTransitionOffset(row);
            }
            int beforeIndex = beforeRows.IndexOf(StructureReorderRow);

            Owner.NativePreviewStructureRowReorder(StructureReorderRow, target);
            // A new transition starts only if the preview moved the dragged row.
            if (Owner.ResRows.IndexOf(StructureReorderRow) != beforeIndex)
            {
                StartStructureReorderTransition(beforeRows, currentOffsets);
            }
        }

        private void CancelStructureRowReorder()
        {
            // The row and original order are copied before the fields are cleared, then handed to
            // Owner to restore the order.
            var row = StructureReorderRow;
            var originalRows = StructureReorderOriginalRows;
            ClearStructureRowReorder();
            ClearStructureReorderTransition();
            if (row != null && originalRows != null)
            {
                Owner.NativeCancelStructureRowReorder(originalRows, row);
            }
        }

        private void ClearStructureRowReorder()
        {
            StructureReorderRow = null;
            StructureReorderOriginalRows = null;
            StructureReorderOriginalIndex = -1;
            StructureReorderPressY = 0;
            StructureReorderDragThresholdPassed = false;
        }

        private void StartStructureReorderTransition(
            System.Collections.Generic.List<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface> beforeRows,
            System.Collections.Generic.IReadOnlyDictionary<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface, int> currentOffsets)
        {
            var beforeIndices = new System.Collections.Generic.Dictionary<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface, int>(beforeRows.Count);
            for (int beforeIndex = 0; beforeIndex < beforeRows.Count; beforeIndex++)
            {
                beforeIndices[beforeRows[beforeIndex]] = beforeIndex;
            }

            var offsets = new System.Collections.Generic.Dictionary<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface, int>();
            for (int afterIndex = 0; afterIndex < Owner.Rows.Count; afterIndex++)
            {
                var row = Owner.Rows[afterIndex];
                if (!beforeIndices.TryGetValue(row, out int beforeIndex))
                {
                    continue;
                }
                currentOffsets.TryGetValue(row, out int currentOffset);

                // Each row's starting offset is the distance it jumped plus any slide still in
                // progress. Example: a row moving from index 5 to 3 with row height 20 and no
                // slide in progress starts at 40 px and eases to 0.
                int offset = (beforeIndex - afterIndex) * RowHeightPixels + currentOffset;
                if (offset != 0)
                {
                    offsets[row] = offset;
                }
            }

            // Rows that did not move are left out. With no moving rows the offsets become null and
            // the timer stops.
            StructureReorderTransitionOffsets = offsets.Count == 0 ? null : offsets;
            StructureReorderTransitionStartedTimestamp = Stopwatch.GetTimestamp();
            if (StructureReorderTransitionOffsets == null)
            {
                StructureReorderTransitionTimer.Stop();
            }
            else if (!StructureReorderTransitionTimer.IsEnabled)
            {
                StructureReorderTransitionTimer.Start();
            }
            InvalidateGrid();
        }

        private int StructureReorderTransitionOffset(MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row)
        {
            if (StructureReorderTransitionOffsets == null
                || !StructureReorderTransitionOffsets.TryGetValue(row, out int startOffset))
            {
                return 0;
            }

            double progress = StructureReorderTransitionProgress();
            if (progress >= 1)
            {
                return 0;
            }
            // Ease-out curve: 1 at the start, about 0.29 halfway, 0 at the end. Example: a 40 px
            // offset at half progress is drawn as round(40*0.293) = 12 px.
            double eased = 1 - Math.Sin(progress * Math.PI / 2);

            return (int)Math.Round(startOffset * eased);
        }

        /// <summary>
        /// Timer tick. It clears the transition once finished and repaints on every tick, including
        /// the last, so rows settle at offset 0.
        /// </summary>
        private void AdvanceStructureReorderTransition(object? sender, EventArgs e)
        {
            if (StructureReorderTransitionOffsets == null
                || StructureReorderTransitionProgress() >= 1)
            {
                ClearStructureReorderTransition();
            }
            InvalidateGrid();
        }

        private double StructureReorderTransitionProgress()
        {
            // A timestamp of 0 means no transition is running, which counts as complete.
            if (StructureReorderTransitionStartedTimestamp == 0)
            {
                return 1;
            }
            // Stopwatch ticks are converted to milliseconds and divided by the duration, with the
            // result held between 0 and 1.
            double elapsedMilliseconds = (Stopwatch.GetTimestamp()
                - StructureReorderTransitionStartedTimestamp) * 1000d / Stopwatch.Frequency;
            return Math.Max(0d, Math.Min(1d, elapsedMilliseconds
                / StructureReorderTransitionMilliseconds));
        }

        private void ClearStructureReorderTransition()
        {
            StructureReorderTransitionTimer.Stop();
            StructureReorderTransitionOffsets = null;
            StructureReorderTransitionStartedTimestamp = 0;
        }

        /// <summary>
        /// Clamps x into the body before looking up the column, so dragging past either side yields
        /// the edge column.
        /// </summary>
        private bool TryColumnAtDragPosition(int x, out int column)
        {
            column = -1;
            if (Owner.Columns.Count == 0 || BodyWidth <= 0)
            {
                return false;
            }

            int bodyLeft = RowHeaderWidthPixels;
            int bodyRight = RowHeaderWidthPixels + BodyWidth;
            int target = Math.Max(bodyLeft, Math.Min(bodyRight - 1, x));
            long contentX = HorizontalOffset + target - bodyLeft;
            column = FindColumnAtPixelOffset(contentX);
            return column >= 0 && column < Owner.Columns.Count;
        }

        private void ClearHeaderGesture()
        {
            PendingHeaderColumn = -1;
            HeaderDropColumn = -1;
            HeaderDragging = false;
        }

        /// <summary>
        /// Picks a cursor in priority order: row grip or reorder drag, then column border or border
        /// drag, then a cell action, then a rectangular-selection edge, then header dragging. A
        /// value of 0 means none applies, and the method returns false without setting a cursor.
        /// </summary>
        private bool SetNativeCursor()
        {
            if (Handle == IntPtr.Zero
                || !NativeMethods.GetCursorPos(out NativeMethods.Point point)
                || !NativeMethods.ScreenToClient(Handle, ref point))
            {
                return false;
            }

            int cursor = 0;
            if (Drag == DragMode.StructureRowReorder
                || TryHitStructureReorderGrip(point.X, point.Y, out _))
            {
                cursor = IdcHand;
            }
            else if (Owner.CanUserResizeColumns
                     && (ResizingColumn >= 0 || TryGetColumnResizeTarget(point.X, point.Y, out _)))
            {
                cursor = IdcSizeWe;
            }
            else if (TryHitCell(point.X, point.Y, out int cellRow, out int cellColumn)
                     && TryHitCellAction(point.X, point.Y, cellRow, cellColumn))
            {
                cursor = IdcHand;
            }
            else if (TryGetRectangularSelectionResizeMode(point.X, point.Y, out TableContentV4RectangularDragMode rectangularResizeMode))
            {
                cursor = RectangularResizeCursor(rectangularResizeMode);
            }
            else if (HeaderDragging)
            {
                cursor = IdcSizeAll;
            }
            if (cursor == 0)
            {
                return false;
            }
            // LoadCursor with a null instance and an integer id loads a standard system cursor.
            NativeMethods.SetCursor(NativeMethods.LoadCursor(IntPtr.Zero, new IntPtr(cursor)));
            return true;
        }

        /// <summary>
        /// Edge modes get the matching single-axis or diagonal sizing cursor; any other mode falls
        /// back to IdcSizeAll.
        /// </summary>
        private static int RectangularResizeCursor(TableContentV4RectangularDragMode mode)
            => mode switch
            {
                TableContentV4RectangularDragMode.ResizeTop
                or TableContentV4RectangularDragMode.ResizeBottom => IdcSizeNs,
                TableContentV4RectangularDragMode.ResizeRight
                or TableContentV4RectangularDragMode.ResizeLeft => IdcSizeWe,
                TableContentV4RectangularDragMode.ResizeTopLeft
                or TableContentV4RectangularDragMode.ResizeBottomRight => IdcSizeNwSe,
                TableContentV4RectangularDragMode.ResizeTopRight
                or TableContentV4RectangularDragMode.ResizeBottomLeft => IdcSizeNeSw,
                _ => IdcSizeAll
            };

        private void SetVerticalOffset(long value)
        {
            // The offset is held between 0 and MaxVerticalOffset. An unchanged value returns
            // early, so there is no repaint and the tooltip stays open.
            long clamped = Math.Max(0, Math.Min(MaxVerticalOffset, value));
            if (clamped == VerticalOffset)
            {
                return;
            }
            CloseHeaderToolTip();
            VerticalOffset = clamped;
            // The offset is stored before the editor is repositioned and before the repaint, since
            // both rely on the new offset.
            PositionEditor();
            RevealOverlayScrollBars(vertical: true, horizontal: false);
            InvalidateGrid();
        }

        private void SetHorizontalOffset(long value)
        {
            long clamped = Math.Max(0, Math.Min(MaxHorizontalOffset, value));
            if (clamped == HorizontalOffset)
            {
                return;
            }
            CloseHeaderToolTip();
            HorizontalOffset = clamped;
            PositionEditor();
            RevealOverlayScrollBars(vertical: false, horizontal: true);
            InvalidateGrid();
            // The offset is reported in 96-DPI units, with any DPI below 96 treated as 96.
            // Example: 300 px at DPI 144 reports 200.
            Owner.NativeHorizontalOffsetChanged(
                HorizontalOffset * 96d / Math.Max(96, Dpi));
        }
    }
}
