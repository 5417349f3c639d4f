/*
 * Paints a native table grid hosted in WPF and keeps a native edit control positioned and styled
 * over the cell being edited. Scroll extents and offsets are in physical pixels and are clamped
 * against the content size before drawing. Paint draws into an off-screen device context and then
 * BitBlts the changed region to the window. It redraws either the whole frame through DrawFrame
 * (header, rows, scroll bar corner, scroll bars) or only the sticky header band. DrawRows prepares
 * per-column render state once, fills each visible row and cell, queues cell text for a batched
 * draw, then adds the grid overlay and the row header.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace MelsaVel.Source.Windows.Workspace.Control {
	internal sealed partial class TableContentV4NativeHost : HwndHost {
		/// <summary>
		/// Zero when vertical scrolling is disabled. Otherwise it is total row height, plus the bar
		/// thickness when an always-visible overlay horizontal bar is shown, minus the body height,
		/// floored at zero. For example, 100 rows of 20 px in a 500 px body gives 1500.
		/// SaturatingMultiply keeps a huge row count from overflowing.
		/// </summary>
		private long MaxVerticalOffset => Owner.VerticalScrollBarVisibility == System.Windows.Controls.ScrollBarVisibility.Disabled ? 0 : Math.Max(0, SaturatingMultiply(Owner.Rows.Count, RowHeightPixels) + (HasHorizontalScrollBar && OverlayScrollBarsAlwaysVisible ? ScrollBarPixels : 0) - BodyHeight);

		/// <summary>
		/// LayoutOffsetPixels(Layout.Count) is the offset just past the last column, so it is the
		/// total content width. For example, 1200 px of columns in an 800 px body gives a limit of
		/// 400, or more if an overlay vertical bar stays visible.
		/// </summary>
		private long MaxHorizontalOffset => Math.Max(0, LayoutOffsetPixels(Owner.Layout.Count) + (HasVerticalScrollBar && OverlayScrollBarsAlwaysVisible ? ScrollBarPixels : 0) - BodyWidth);

		private void ResolveScrollLayout(out int bodyWidth, out int bodyHeight, out bool horizontal, out bool vertical) {
			// The viewport excludes the row-header column and the header row. It is floored at
			// zero so a window smaller than those strips yields an empty body, not a negative
			// size.
			int viewportWidth = Math.Max(0, ClientWidth - RowHeaderWidthPixels), viewportHeight = Math.Max(0, ClientHeight - HeaderHeightPixels);
			long contentWidth = LayoutOffsetPixels(Owner.Layout.Count), contentHeight = SaturatingMultiply(Owner.Rows.Count, RowHeightPixels);
			// A horizontal bar is needed only when content is wider than the viewport. The
			// vertical decision follows the owner's visibility mode.
			horizontal = contentWidth > viewportWidth; vertical = ShouldShowVerticalScrollBar(contentHeight, viewportHeight);
			for(int i = 0; i < 2; ++i) {
				// Body size is taken straight from the viewport and is not reduced for visible
				// bars, so the bars are drawn over the body.
				bodyWidth = Math.Max(0, viewportWidth); bodyHeight = Math.Max(0, viewportHeight);
				bool h = contentWidth > bodyWidth, v = ShouldShowVerticalScrollBar(contentHeight, bodyHeight);
				if(h == horizontal && v == vertical) break;
				horizontal = h; vertical = v;
			}
			bodyWidth = Math.Max(0, viewportWidth); bodyHeight = Math.Max(0, viewportHeight);
		}

		/// <summary>
		/// Auto shows the bar only when rows overflow, Visible always shows it, and every other
		/// mode (Disabled, Hidden) hides it.
		/// </summary>
		private bool ShouldShowVerticalScrollBar(long contentHeight, int viewportHeight) => Owner.VerticalScrollBarVisibility switch { System.Windows.Controls.ScrollBarVisibility.Auto => contentHeight > viewportHeight, System.Windows.Controls.ScrollBarVisibility.Visible => true, _ => false };

		private void ClampOffsets() {
			// Each offset is first capped at its maximum and then floored at zero. Shrinking
			// content or enlarging the window pulls a stale offset back into range.
			long oldHorizontalOffset = HorizontalOffset; HorizontalOffset = Math.Max(0, Math.Min(MaxHorizontalOffset, HorizontalOffset)); VerticalOffset = Math.Max(0, Math.Min(MaxVerticalOffset, VerticalOffset));
			// Only a horizontal change is reported, converted to 96-DPI units. At Dpi 144, 300 px
			// becomes 200. Math.Max(96, Dpi) means a DPI below 96 never scales the value up.
			if(HorizontalOffset != oldHorizontalOffset) Owner.NativeHorizontalOffsetChanged(HorizontalOffset * 96d / Math.Max(96, Dpi));
		}

		/// <summary>
		/// When the edited cell has no on-screen bounds, the owner is told it scrolled out and the
		/// editor is not moved.
		/// </summary>
		private void PositionEditor() { if(!EditorVisible) return; var cell = Owner.EditingPosition; Rectangle bounds; if(!TryCellBounds(cell.Row, cell.Column, out bounds)) { Owner.NativeEditorScrolledOut(); return; } PositionEditor(bounds); }

		private void PositionEditor(Rectangle bounds) {
			// Keep the editor's DPI-scaled inset inside its own cell rectangle.
			if(EditorHandle == IntPtr.Zero || bounds.IsEmpty) return;
			// The inset is at least one pixel, and width and height never drop below one even for
			// tiny cells. For example, a 100×24 cell with a 2 px inset yields a 96×20 editor at
			// (left+2, top+2).
			int inset = Math.Max(1, ScaleDip(1)), width = Math.Max(1, bounds.Width - inset * 2), height = Math.Max(1, bounds.Height - inset * 2);
			// These flags move and resize the editor without activating it or changing its
			// z-order.
			NativeMethods.SetWindowPos(EditorHandle, IntPtr.Zero, bounds.Left + inset, bounds.Top + inset, width, height, NativeMethods.SwpNoActivate | NativeMethods.SwpNoZOrder);
			UpdateEditorFormattingRectangle(width, height);
		}

		/// <summary>
		/// Sends EM_SETRECT so the edit control's text line sits vertically centred inside the
		/// editor rather than at its top.
		/// </summary>
		private void UpdateEditorFormattingRectangle(int width, int height) {
			if(EditorHandle == IntPtr.Zero || width <= 0 || height <= 0) return;
			// Left padding is 4 DIP. Text height comes from the font's height at the current DPI
			// and is capped at the editor height, falling back to the height minus 2 DIP with no
			// font. For example, height 20 and text height 15 give top 2.
			int left = Math.Max(1, ScaleDip(4)), textHeight = Font == null ? Math.Max(1, height - ScaleDip(2)) : Math.Min(height, Math.Max(1, (int)Math.Ceiling(Font.GetHeight((float)Dpi)))), top = Math.Max(0, (height - textHeight) / 2);
			// Left is capped at width-1 and right is kept at least left+1, so the rectangle stays
			// non-empty in very narrow editors. Bottom never passes the editor height.
			var rectangle = new NativeMethods.Rect { Left = Math.Min(left, Math.Max(0, width - 1)), Top = top, Right = Math.Max(Math.Min(left, Math.Max(0, width - 1)) + 1, width - left), Bottom = Math.Min(height, top + textHeight) };
			NativeMethods.SendMessage(EditorHandle, EmSetRect, IntPtr.Zero, ref rectangle);
		}

		private void ApplyEditorAlignment(int columnIndex) {
			if(EditorHandle == IntPtr.Zero || columnIndex < 0 || columnIndex >= Owner.Columns.Count) return;
			var column = Owner.Columns[columnIndex];
			// Numeric and money columns, plus the listed size columns of an Overview table, are
			// right aligned. Right alignment takes precedence over centring.
			bool rightAligned = column.IsNumeric() || column.IsMoney() || Owner.Type == MelsaVel.Source.Drivers.SQL.Interfaces.RowType.Overview && (column.Name == "estimated_row" || column.Name == "total_size" || column.Name == "data_size" || column.Name == "index_size");
			bool centerAligned = column.IsBool() || column.DefinedType != null;
			long style = NativeMethods.GetWindowLongPtr(EditorHandle, GwlStyle).ToInt64();
			// The low two style bits are the edit control's alignment bits: 0 left, 1 centre, 2
			// right. They are cleared before setting. SWP_FRAMECHANGED with no move or size makes
			// the control apply the changed style.
			style &= ~3L; style |= rightAligned ? 2L : centerAligned ? 1L : 0L; NativeMethods.SetWindowLongPtr(EditorHandle, GwlStyle, new IntPtr(style)); NativeMethods.SetWindowPos(EditorHandle, IntPtr.Zero, 0, 0, 0, 0, NativeMethods.SwpNoActivate | NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpFrameChanged);
		}

		private void RefreshEditorPresentation() {
			// Colours are rebuilt from the current palette. The previous background brush is
			// deleted before a new one is created, so only one such GDI brush is held at a time.
			// Invalidating with erase repaints the editor in the new colours.
			if(EditorHandle == IntPtr.Zero) return; var palette = Owner.ResolvePalette(); EditorTextColor = ColorRef(palette.Text); EditorBackgroundColor = ColorRef(palette.Row); if(EditorBackgroundBrush != IntPtr.Zero) NativeMethods.DeleteObject(EditorBackgroundBrush); EditorBackgroundBrush = NativeMethods.CreateSolidBrush(EditorBackgroundColor); NativeMethods.InvalidateRect(EditorHandle, IntPtr.Zero, true);
		}

		// Win32 COLORREF is 0x00BBGGRR, regardless of Color.ToArgb() field order.
		private static int ColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);

		private void Paint() {
			bool fullPaint = true;
			// PAINTSTRUCT ends in a 32-byte reserved field, so the array must exist for the
			// structure to marshal at its native size.
			var paint = new NativeMethods.PaintStruct { Reserved = new byte[32] };
			IntPtr dc = NativeMethods.BeginPaint(Handle, ref paint);
			try {
				// A zero-sized client area returns early. The finally block still calls EndPaint,
				// which every BeginPaint needs.
				NativeMethods.GetClientRect(Handle, out var client); ClientWidth = Math.Max(0, client.Right - client.Left); ClientHeight = Math.Max(0, client.Bottom - client.Top); if(ClientWidth <= 0 || ClientHeight <= 0) return;
				// Vertical body scrolling leaves the sticky header valid, so only its invalidated
				// horizontal band needs to be recomposed. Horizontal scrolling, resizing, sorting,
				// data changes, DPI changes and paint-device changes still redraw the complete frame.
				fullPaint = FullPaintPending || MemoryDc == IntPtr.Zero || BufferWidth != ClientWidth || BufferHeight != ClientHeight || paint.Paint.Bottom > HeaderHeightPixels;
				// The back buffer must match the client size before drawing. A size change has
				// already forced fullPaint above, because the buffer then holds no usable frame.
				EnsureBackBuffer(dc, ClientWidth, ClientHeight);
				// If no memory DC could be made, nothing is drawn or copied this cycle.
				if(MemoryDc == IntPtr.Zero) return;
				using(var graphics = Graphics.FromHdc(MemoryDc)) {
					graphics.PageUnit = GraphicsUnit.Pixel;
					// Clearing FullPaintPending only after a full frame means a partial paint
					// never consumes a pending full redraw.
					if(fullPaint) { DrawFrame(graphics); FullPaintPending = false; }
					else {
						// Rewrite only the sticky header's own opaque background.
						var palette = Owner.ResolvePalette();
						var saved = graphics.Save();
						// SourceCopy replaces the old header pixels outright, so a translucent
						// background colour does not blend with the previous frame. The clip keeps
						// the fill inside the header band.
						try { graphics.SetClip(new Rectangle(0, 0, HeaderViewportWidth, HeaderHeightPixels), System.Drawing.Drawing2D.CombineMode.Intersect); graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy; using(var header = new SolidBrush(palette.Background)) graphics.FillRectangle(header, 0, 0, HeaderViewportWidth, HeaderHeightPixels); } finally { graphics.Restore(saved); }
						DrawHeader(graphics, palette);
					}
				}
				// A partial paint copies only the header band, because the rest of the back buffer
				// was not redrawn.
				int height = fullPaint ? ClientHeight : Math.Min(ClientHeight, HeaderHeightPixels), width = fullPaint ? ClientWidth : HeaderViewportWidth;
				NativeMethods.BitBlt(dc, 0, 0, width, height, MemoryDc, 0, 0, NativeMethods.SourceCopy);
			} finally { NativeMethods.EndPaint(Handle, ref paint); }
		}

		private void DrawFrame(Graphics graphics) {
			// Clear comes first and the scroll bars last, so later calls paint over earlier ones.
			var palette = Owner.ResolvePalette(); graphics.Clear(palette.Background); DrawHeader(graphics, palette); DrawRows(graphics, palette); DrawOverlayScrollBarCorner(graphics, palette); DrawScrollBars(graphics, palette);
		}

		private void DrawHeader(Graphics graphics, TableContentV4Palette palette) {
			using(var background = new SolidBrush(palette.Background)) using(var header = new SolidBrush(palette.ColumnHeader)) using(var hover = new SolidBrush(palette.HeaderHover)) using(var pen = new Pen(palette.Grid)) {
				// The corner hover appears only when there are columns.
				graphics.FillRectangle(header, 0, 0, HeaderViewportWidth, HeaderHeightPixels); if(CornerHovered && Owner.Columns.Count > 0) DrawHeaderHover(graphics, CornerBounds, background, hover);
				if(BodyWidth > 0 && Owner.Columns.Count > 0) {
					var savedHeader = graphics.Save();
					try {
						// The clip starts after the row-header corner, so a column scrolled partly
						// off the left edge cannot paint over the corner.
						graphics.SetClip(Rectangle.FromLTRB(RowHeaderWidthPixels, 0, RowHeaderWidthPixels + BodyWidth, HeaderHeightPixels));
						// Drawing starts at the column under the horizontal offset rather than at
						// column zero.
						for(int column = Math.Max(0, FindColumnAtPixelOffset(HorizontalOffset)); column < Owner.Columns.Count; column++) {
							// Screen x of the column's left edge. With a 40 px row header, a
							// column starting at 300 and an offset of 250, point is 90. Columns
							// past the body's right edge end the loop.
							long point = RowHeaderWidthPixels + LayoutOffsetPixels(column) - HorizontalOffset; if(point >= RowHeaderWidthPixels + BodyWidth) break;
							// Columns whose right edge is still inside the row-header strip are
							// skipped.
							long next = RowHeaderWidthPixels + LayoutOffsetPixels(column + 1) - HorizontalOffset; if(next <= RowHeaderWidthPixels) continue;
							var cell = Rectangle.FromLTRB((int)point, 0, (int)next, HeaderHeightPixels - 1);
							if(column == HoveredHeaderColumn || column == PendingHeaderColumn) DrawHeaderHover(graphics, cell, background, hover);
							DrawText(graphics, Owner.NativeHeaderText(column), cell, palette.HeaderText, true, false);
							// Each column's separator sits one pixel inside its right edge.
							graphics.DrawLine(pen, (int)next - 1, 0, (int)next - 1, HeaderHeightPixels);
						}
					} finally { graphics.Restore(savedHeader); }
				}
				// These lines draw the header's bottom border across the full width and the row
				// header's right border.
				graphics.DrawLine(pen, 0, HeaderHeightPixels - 1, ClientWidth, HeaderHeightPixels - 1); graphics.DrawLine(pen, RowHeaderWidthPixels - 1, 0, RowHeaderWidthPixels - 1, HeaderHeightPixels);
				if(Owner.CanShowResetColumnLayoutButton) DrawResetColumnWidthsIcon(graphics, CornerBounds, palette.Icon, CornerHovered);
				if(HeaderDragging && PendingHeaderColumn >= 0 && HeaderDropColumn >= 0 && HeaderDropColumn < Owner.Columns.Count) {
					// When dragging rightwards, the drop marker goes at the target column's right
					// edge, otherwise at its left edge. For example, moving column 1 onto column 3
					// marks the boundary after column 3.
					long indicator = LayoutOffsetPixels(HeaderDropColumn); if(HeaderDropColumn > PendingHeaderColumn) indicator = LayoutOffsetPixels(HeaderDropColumn + 1);
					long point = RowHeaderWidthPixels + indicator - HorizontalOffset;
					// The marker is drawn only while its x lies within the visible body span.
					if(point >= RowHeaderWidthPixels && point <= RowHeaderWidthPixels + BodyWidth) using(var marker = new Pen(palette.CurrentCell, Math.Max(1, Scale(2)))) graphics.DrawLine(marker, (int)point, 1, (int)point, HeaderHeightPixels - 2);
				}
			}
		}

		/// <summary>
		/// For a translucent hover colour, the opaque background is first copied in with
		/// SourceCopy. Repeated header-only paints then do not stack the hover tint on the previous
		/// frame.
		/// </summary>
		private static void DrawHeaderHover(Graphics graphics, Rectangle bounds, SolidBrush backgroundBrush, SolidBrush hoverBrush) { if(hoverBrush.Color.A < 255) { var previous = graphics.CompositingMode; try { graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy; graphics.FillRectangle(backgroundBrush, bounds); } finally { graphics.CompositingMode = previous; } } graphics.FillRectangle(hoverBrush, bounds); }

		private void DrawRows(Graphics graphics, TableContentV4Palette palette) {
			// The queued text count is reset every frame. An empty body or no rows draws nothing.
			BodyTextCommandCount = 0; int width = BodyWidth, height = BodyHeight; if(width <= 0 || height <= 0 || Owner.Rows.Count == 0) return;
			// The visible range spans from offset / row height to one row past the bottom edge, to
			// cover a partial row, with both ends capped at the last row. For example, offset 95,
			// height 20 and body 100 give rows 4 through 10.
			int firstRow = (int)Math.Min(Owner.Rows.Count - 1L, VerticalOffset / RowHeightPixels), lastRow = (int)Math.Min(Owner.Rows.Count - 1L, (VerticalOffset + height) / RowHeightPixels + 1L);
			// Only columns present in both Columns and Layout are rendered.
			int firstColumn = 0, lastColumn = -1; int renderColumnCount = Math.Min(Owner.Columns.Count, Owner.Layout.Count);
			if(renderColumnCount > 0) {
				firstColumn = Math.Min(renderColumnCount - 1, Math.Max(0, FindColumnAtPixelOffset(HorizontalOffset))); lastColumn = firstColumn;
				long rightEdge = RowHeaderWidthPixels + (long)width;
				for(int column = firstColumn + 1; column < renderColumnCount; column++) {
					// The last drawn column is the final one whose left edge is still left of the
					// body's right edge.
					if(RowHeaderWidthPixels + LayoutOffsetPixels(column) - HorizontalOffset >= rightEdge) break;
					lastColumn = column;
				}
				// Resolve column renderer state once per drawn column, before entering the row loop.
				PrepareRenderColumnStates(firstColumn, lastColumn, palette);
			}
			bool hasReorderHandles = Owner.ShowsStructureRowReorderHandles, disableReorderHandles = hasReorderHandles && Owner.StructureRowReorderIsDisabled;
			// Without keyboard focus, selection uses the inactive text colour and no rectangular
			// accent brush exists, so cell accents are skipped.
			bool focused = Owner.IsKeyboardFocusWithin || IsEditorFocused;
			var selectedText = focused ? palette.SelectionText : palette.InactiveSelectionText;
			var rectangularBackground = focused ? palette.CellSelectionBackground : (Color?)null;
			var rectangularState = Owner.NativeRectangularSelectionState;
			// Grip pen alpha is the grip constant scaled by the palette colour's alpha over 255,
			// so a translucent handle colour dims the grip proportionally.
			using(var background = new SolidBrush(palette.Row)) using(var alternate = new SolidBrush(palette.AlternateRow)) using(var selected = new SolidBrush(palette.Selection)) using(var header = new SolidBrush(palette.Header)) using(var added = new SolidBrush(palette.Added)) using(var deleted = new SolidBrush(palette.Deleted)) using(var modifiedBrush = new SolidBrush(palette.Modified)) using(var rectangularBrush = rectangularBackground.HasValue ? new SolidBrush(rectangularBackground.GetValueOrDefault()) : null) using(var reorderGrip = new Pen(Color.FromArgb(StructureReorderGripAlpha * palette.RowHandles.A / 255, palette.RowHandles), Math.Max(1, ScaleDipFloat(0.98708)))) using(var disabledReorderGrip = new Pen(Color.FromArgb(DisabledStructureReorderGripAlpha * palette.RowHandles.A / 255, palette.RowHandles), reorderGrip.Width)) using(var grid = new Pen(palette.Grid)) using(var rowGrid = new Pen(palette.RowHeaderGrid)) using(var rectangularBorder = new Pen(palette.CurrentCell, Math.Max(1, ScaleDipFloat(RectangularSelectionBorderThicknessDip)))) using(var accessory = new Pen(palette.Accessory, Math.Max(1, Scale(1)))) using(var selectedAccessory = new Pen(palette.SelectedAccessory, Math.Max(1, Scale(1)))) {
				rectangularBorder.StartCap = System.Drawing.Drawing2D.LineCap.Square; rectangularBorder.EndCap = System.Drawing.Drawing2D.LineCap.Square;
				int textInset = CellActionTextInsetPixels;
				// (-1,-1) means no current-cell marker is drawn by the overlay.
				var current = Owner.Selected.Current; var editorMarkerPosition = new TableContentV4Cell(-1, -1);
				var saved = graphics.Save();
				try {
					// Cell painting is clipped to the body, so scrolled rows and columns cannot
					// cover the headers.
					graphics.SetClip(Rectangle.FromLTRB(RowHeaderWidthPixels, HeaderHeightPixels, RowHeaderWidthPixels + width, HeaderHeightPixels + height));
					for(int row = firstRow; row <= lastRow; row++) {
						// The row position is computed in long before the cast.
						// StructureReorderTransitionOffset adds a per-row vertical shift.
						int top = (int)(HeaderHeightPixels + (long)row * RowHeightPixels - VerticalOffset + StructureReorderTransitionOffset(Owner.Rows[row])), bottom = top + RowHeightPixels;
						bool selectedRow = Owner.Selected.ContainsRow(row); var rowData = Owner.Rows[row];
						// Fill precedence is pending insert, then pending delete, then selected,
						// then alternating even/odd stripes.
						var fill = rowData.WillInsert ? added : rowData.WillDelete ? deleted : selectedRow ? selected : ((row & 1) == 0 ? background : alternate);
						// Selected full rows and Added/Deleted status own the
						// cell paint; Modified is an overlay on non-status rows.
						graphics.FillRectangle(fill, RowHeaderWidthPixels, top, width, bottom - top);
						// Each row's bottom pixel is its horizontal grid line.
						graphics.DrawLine(grid, RowHeaderWidthPixels, bottom - 1, RowHeaderWidthPixels + width, bottom - 1);
						for(int column = firstColumn; column <= lastColumn; column++) {
							long point = RowHeaderWidthPixels + LayoutOffsetPixels(column) - HorizontalOffset; if(point >= RowHeaderWidthPixels + width) break;
							long next = RowHeaderWidthPixels + LayoutOffsetPixels(column + 1) - HorizontalOffset; if(next <= RowHeaderWidthPixels) continue;
							var cell = Rectangle.FromLTRB((int)point, top, (int)next, bottom);
							// Active-selection accent belongs to the cell that has
							// full/rectangular selection.
							if(rectangularBrush != null && selectedRow && !rowData.WillInsert && !rowData.WillDelete) {
								// With a rectangular selection, every cell inside it is accented.
								// Otherwise only the current cell is. The accent stops one pixel
								// above the row's grid line.
								bool selectedCell = rectangularState.HasSelection ? rectangularState.Contains(row, column) : current.Row == row && current.Column == column;
								if(selectedCell) graphics.FillRectangle(rectangularBrush, Rectangle.FromLTRB(cell.Left, cell.Top, cell.Right, cell.Bottom - 1));
							}
							if(Owner.CellModified(row, column) && !rowData.WillInsert && !rowData.WillDelete) graphics.FillRectangle(modifiedBrush, cell);
							// RenderColumnStates is indexed relative to the first prepared column.
							var state = RenderColumnStates[column - RenderColumnStateFirst];
							string text = Owner.CellTextForRender(row, column, state.IsBytea, state.IsBool, out bool placeholder);
							var action = state.Action;
							// Cells with an action glyph give up textInset pixels on the right so
							// text does not run under the glyph.
							var textArea = action == TableContentV4CellAction.None ? cell : Rectangle.FromLTRB(cell.Left, cell.Top, Math.Max(cell.Left, cell.Right - textInset), cell.Bottom);
							if(state.HasLeadingIcon) {
								DrawOverviewIcon(graphics, rowData, cell);
								// The leading icon reserves at least 12 px (Scale(16) when
								// larger), never moving the text's left edge past its right.
								textArea = Rectangle.FromLTRB(Math.Min(textArea.Right, textArea.Left + Math.Max(12, Scale(16))), textArea.Top, textArea.Right, textArea.Bottom);
							}
							// Colour precedence is selected-row text, then placeholder colour,
							// then the column's value colour.
							QueueBodyText(text, textArea, selectedRow ? selectedText : placeholder ? palette.PlaceholderText : state.ValueColor, state.AlignCenter, state.AlignRight);
							if(action != TableContentV4CellAction.None) DrawCellAction(graphics, action, cell, selectedRow ? selectedAccessory : accessory);
							// The current-cell marker is recorded only without a rectangular
							// selection and while the editor is hidden.
							if(!Owner.HasRectangularSelection && current.Row == row && current.Column == column && !EditorVisible) editorMarkerPosition = current;
						}
					}
				} finally { graphics.Restore(saved); }
				// Queued text is drawn after all cell fills, so no later fill covers it.
				DrawBodyTextCommands(graphics);
				DrawBodyGridOverlay(graphics, grid, rectangularBorder, firstColumn, lastColumn, width, height, editorMarkerPosition);
				int bottomBoundary = HeaderHeightPixels + height; var rowHeaderState = graphics.Save();
				try {
					graphics.SetClip(Rectangle.FromLTRB(0, HeaderHeightPixels, RowHeaderWidthPixels, bottomBoundary));
					// Anti-aliasing is turned on only for the round grip dots. The saved state
					// restores it afterwards.
					if(hasReorderHandles) graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
					graphics.FillRectangle(header, 0, HeaderHeightPixels, RowHeaderWidthPixels, Math.Max(0, bottomBoundary - HeaderHeightPixels));
					for(int row = firstRow; row <= lastRow; row++) {
						int top = (int)(HeaderHeightPixels + (long)row * RowHeightPixels - VerticalOffset + StructureReorderTransitionOffset(Owner.Rows[row])), bottom = top + RowHeightPixels;
						// Grips use the disabled pen for every row when reordering is disabled,
						// and for rows pending insert. Otherwise rows show their 1-based number.
						if(hasReorderHandles) DrawStructureReorderGrip(graphics, disableReorderHandles || Owner.Rows[row].WillInsert ? disabledReorderGrip : reorderGrip, top, bottom);
						else DrawText(graphics, (row + 1).ToString(), Rectangle.FromLTRB(0, top, RowHeaderWidthPixels - ScaleDip(7), bottom), palette.RowNumbers, false, true);
					}
				} finally { graphics.Restore(rowHeaderState); }
				// The row-header border is drawn last, over the header fill, down to the body's
				// bottom.
				graphics.DrawLine(rowGrid, RowHeaderWidthPixels - 1, HeaderHeightPixels, RowHeaderWidthPixels - 1, bottomBoundary);
			}
		}

		private void DrawStructureReorderGrip(Graphics graphics, Pen pen, int top, int bottom) {
			// Dot positions are offset by half the pen width so strokes stay inside the computed
			// box. The 2×3 block is centred in the row header horizontally and in the row
			// vertically.
			float size = ScaleDipFloat(2.95448), half = pen.Width / 2, left = (RowHeaderWidthPixels - ScaleDipFloat(9)) / 2 + half, startTop = top + (bottom - top - ScaleDipFloat(StructureReorderGripHeightDip)) / 2 + half;
			float columnPitch = ScaleDipFloat(StructureReorderGripColumnPitchDip), rowPitch = ScaleDipFloat(StructureReorderGripRowPitchDip);
			for(int column = 0; column < 2; column++) for(int rowIndex = 0; rowIndex < 3; rowIndex++) graphics.DrawEllipse(pen, left + column * columnPitch, startTop + rowIndex * rowPitch, size, size);
		}

		/// <summary>
		/// Builds the per-column state array DrawRows reads. The array is reused and only grows,
		/// and it is indexed from RenderColumnStateFirst.
		/// </summary>
		private void PrepareRenderColumnStates(int firstColumn, int lastColumn, TableContentV4Palette palette) {
			int columnCount = Owner.Columns.Count, first = Math.Max(0, firstColumn), last = Math.Min(columnCount - 1, lastColumn);
			int needed = Math.Max(0, last - first + 1);
			if(RenderColumnStates.Length < needed) RenderColumnStates = new RenderColumnState[needed];
			RenderColumnStateFirst = first;
			bool overview = Owner.Type == MelsaVel.Source.Drivers.SQL.Interfaces.RowType.Overview;
			for(int column = first; column <= last; column++) {
				var definition = Owner.Columns[column];
				// SL_boolean columns are not treated as boolean here even when IsBool reports
				// true.
				bool booleanColumn = definition.Type != MelsaVel.Source.Drivers.SQL.Base.DataType.SL_boolean && definition.IsBool();
				bool byteaColumn = definition.IsBytea();
				bool overviewIconColumn = overview && definition.Name == "name";
				bool foreignKeyColumn = (definition.ForeignKeys?.Count ?? 0) > 0;
				// Boolean, defined-type and the listed Index-table columns get the dropdown value
				// colour.
				bool dropdownColumn = booleanColumn || definition.DefinedType != null || Owner.Type == MelsaVel.Source.Drivers.SQL.Interfaces.RowType.Index && (definition.Name == "index_algorithm" || definition.Name == "algorithm" || definition.Name == "is_unique" || definition.Name == "column_name");
				var baseValueColor = palette.ValueText(dropdownColumn, definition.IsNumeric() || definition.IsMoney(), definition.IsMoment(), definition.IsString() || definition.IsGeometry(), byteaColumn);
				// Value colour prefers the palette's icon-cell colour, then its link colour for
				// foreign-key columns, falling back to the base colour when the palette leaves one
				// unset.
				RenderColumnStates[column - first] = new RenderColumnState {
					AlignRight = definition.IsNumeric() || definition.IsMoney() || (overview && (definition.Name == "estimated_row" || definition.Name == "total_size" || definition.Name == "data_size" || definition.Name == "index_size")),
					AlignCenter = booleanColumn || definition.DefinedType != null,
					IsBytea = byteaColumn,
					IsBool = booleanColumn,
					ValueColor = overviewIconColumn ? palette.IconCellText.GetValueOrDefault(baseValueColor) : foreignKeyColumn ? palette.LinkText.GetValueOrDefault(baseValueColor) : baseValueColor,
					Action = Owner.NativeCellAction(column),
					HasLeadingIcon = overviewIconColumn
				};
			}
		}

		private void DrawCellAction(Graphics graphics, TableContentV4CellAction action, Rectangle cell, Pen pen) {
			// The glyph is centred in a hit area at the cell's right edge, no wider than the cell
			// itself.
			var hitSize = Math.Min(cell.Width, CellActionHitWidthPixels); int x = cell.Right - hitSize / 2, y = cell.Top + cell.Height / 2, radius = CellActionGlyphRadiusPixels;
			// Dropdown and Binary actions draw a downward chevron. Every other action draws a
			// right-pointing arrow.
			if(action == TableContentV4CellAction.Dropdown || action == TableContentV4CellAction.Binary) { graphics.DrawLines(pen, new[] { new Point(x - radius, y - radius / 2), new Point(x, y + radius / 2), new Point(x + radius, y - radius / 2) }); return; }
			int headWidth = radius, arrowX = x + radius;
			graphics.DrawLine(pen, x - radius, y, arrowX, y);
			graphics.DrawLines(pen, new[] { new Point(arrowX - headWidth, y - headWidth), new Point(arrowX, y), new Point(arrowX - headWidth, y + headWidth) });
		}

		private void DrawOverviewIcon(Graphics graphics, MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row, Rectangle cell) {
			// The icon is chosen from the row's trimmed, lower-cased kind. Unrecognised or missing
			// kinds draw nothing.
			string kind = row.Raw("kind")?.Trim().ToLowerInvariant(); Bitmap icon = kind switch { "table" => OverviewTableIcon.Value, "view" => OverviewViewIcon.Value, "materialized view" => OverviewMaterializedViewIcon.Value, _ => null }; if(icon == null) return;
			// Icon size is the cell height minus 4 scaled pixels, capped at 14 scaled pixels and
			// at least 1.
			int size = Math.Min(Math.Max(1, cell.Height - Scale(4)), Scale(14));
			graphics.DrawImage(icon, new Rectangle(cell.Left + Scale(2), cell.Top + Math.Max(0, (cell.Height - size) / 2), size, size));
		}

		/// <summary>
		/// Renders a WPF image resource into a size×size 96-DPI GDI+ bitmap by way of a PNG stream.
		/// It returns null when the resource is missing or anything fails.
		/// </summary>
		private static Bitmap RenderResourceBitmap(string key, int size) {
			try {
				if(System.Windows.Application.Current?.TryFindResource(key) is not System.Windows.Media.ImageSource drawing) return null;
				var visual = new System.Windows.Media.DrawingVisual();
				using(var context = visual.RenderOpen()) context.DrawImage(drawing, new System.Windows.Rect(0, 0, size, size));
				var target = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
				target.Render(visual);
				var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
				encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
				// A GDI+ Bitmap built from a stream needs that stream for its lifetime, so the
				// pixels are copied into a new Bitmap before the stream is disposed.
				using(var stream = new System.IO.MemoryStream()) { encoder.Save(stream); stream.Position = 0; using(var rendered = new Bitmap(stream)) return new Bitmap(rendered); }
			}
			catch { return null; }
		}

	}
}
