/*
 * Keeps a rectangular block of selected grid cells and copies it to, or pastes it from, the
 * clipboard. SetRectangularSelection and ResetRectangularSelection hold the shared state: the
 * bounds, the anchor and active cell, the direction flags and a generation counter. Copy and paste
 * first turn a lone current cell into a 1x1 selection and check the bulk size limits. Copy turns
 * the rows and columns into text in the chosen format. Paste reads a cell matrix from the
 * clipboard, builds checked column targets and then cell targets, drops the cells that would not
 * change, and applies the rest with one undo entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using GenerativeAI;
using Google.Apis.Util;
using Newtonsoft.Json;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace.Control
{
	public sealed partial class TableContentV4 : System.Windows.Controls.Grid, PluginDelegate
	{
		/// <summary>
		/// Returns false when there is no selection, so the caller can handle Enter another way.
		/// Otherwise the block shrinks to its active cell before that cell is scrolled into view
		/// and opened for editing.
		/// </summary>
		internal bool NativeConsumeRectangularEnter()
		{
			if (!HasRectangularSelectionState) return false;
			int row = RectangularSelectionActiveRow;
			int col = RectangularSelectionActiveColumn;
			NativeCollapseRectangularSelectionToCell(row, col, true);
			NativeHost.EnsureCellVisible(row, col);
			NativeBeginEdit(row, col, null, false, false);
			return true;
		}

		internal void NativeResetRectangularSelection(bool invalidate = true) => ResetRectangularSelection(invalidate);

		/// <summary>
		/// A 1x1 block with both direction flags off and no row-range ownership.
		/// </summary>
		private void SetSingleRectangularSelection(int row, int column) =>
			SetRectangularSelection(row, row, column, column, row, column, false, false, false);

		/// <summary>
		/// Clamps every input into the grid before storing it. With 10 rows, top -3 and bottom 20
		/// become 0 and 9; top 5 with bottom 2 gives bottom 5, because bottom is never allowed
		/// below top. The active cell is then clamped inside the block.
		/// </summary>
		private void SetRectangularSelection(int top, int bottom, int left, int right, int activeRow, int activeColumn, bool rowReversed, bool columnReversed, bool ownsRowRange)
		{
			// With no rows or columns the clamps would give -1 bounds, so the selection is cleared
			// instead.
			if (ResRows.Count == 0 || ResColumns.Count == 0)
			{
				ResetRectangularSelection(true);
				return;
			}

			top = Math.Max(0, Math.Min(ResRows.Count - 1, top));
			bottom = Math.Max(top, Math.Min(ResRows.Count - 1, bottom));
			left = Math.Max(0, Math.Min(ResColumns.Count - 1, left));
			right = Math.Max(left, Math.Min(ResColumns.Count - 1, right));
			activeRow = Math.Max(top, Math.Min(bottom, activeRow));
			activeColumn = Math.Max(left, Math.Min(right, activeColumn));
			// Storing the same state again returns early, so the generation counter only moves on
			// a real change.
			if (HasRectangularSelectionState
				&& RectangularSelectionTop == top
				&& RectangularSelectionBottom == bottom
				&& RectangularSelectionLeft == left
				&& RectangularSelectionRight == right
				&& RectangularSelectionActiveRow == activeRow
				&& RectangularSelectionActiveColumn == activeColumn
				&& RectangularSelectionRowReversed == rowReversed
				&& RectangularSelectionColumnReversed == columnReversed
				&& RectangularSelectionOwnsRowRange == ownsRowRange)
			{
				return;
			}

			RectangularSelectionTop = top;
			RectangularSelectionBottom = bottom;
			RectangularSelectionLeft = left;
			RectangularSelectionRight = right;
			RectangularSelectionActiveRow = activeRow;
			RectangularSelectionActiveColumn = activeColumn;
			RectangularSelectionRowReversed = rowReversed;
			RectangularSelectionColumnReversed = columnReversed;
			// The anchor is the corner opposite the active end. With rows 2..5 and rowReversed,
			// the anchor row is 5.
			RectangularSelectionAnchorRow = rowReversed ? bottom : top;
			RectangularSelectionAnchorColumn = columnReversed ? right : left;
			RectangularSelectionOwnsRowRange = ownsRowRange;
			HasRectangularSelectionState = true;
			// This method neither repaints nor raises notifications; callers must do that after
			// changing the selection.
			Interlocked.Increment(ref RectangularSelectionGeneration);
		}

		private void ResetRectangularSelection(bool invalidate)
		{
			// The changed flag is taken before the fields are cleared. When neither a selection
			// nor a pointer gesture was active, the generation and the grid are left alone.
			bool changed = HasRectangularSelectionState || RectangularSelectionPointerActive;
			HasRectangularSelectionState = false;
			RectangularSelectionOwnsRowRange = false;
			RectangularSelectionPointerActive = false;
			RectangularSelectionDidDrag = false;
			RectangularSelectionDragMode = TableContentV4RectangularDragMode.None;
			RectangularSelectionTop = -1;
			RectangularSelectionBottom = -1;
			RectangularSelectionLeft = -1;
			RectangularSelectionRight = -1;
			RectangularSelectionAnchorRow = -1;
			RectangularSelectionAnchorColumn = -1;
			RectangularSelectionActiveRow = -1;
			RectangularSelectionActiveColumn = -1;
			// The fixed geometry is cleared on every reset, even when nothing else changed.
			ClearRectangularFixedGeometry();
			if (!changed) return;
			Interlocked.Increment(ref RectangularSelectionGeneration);
			if (invalidate) NativeHost.InvalidateGrid();
		}

		/// <summary>
		/// Uses -1 as the "none" value for each fixed-geometry field.
		/// </summary>
		private void ClearRectangularFixedGeometry()
		{
			RectangularSelectionFixedRow = -1;
			RectangularSelectionFixedColumn = -1;
			RectangularSelectionFixedTop = -1;
			RectangularSelectionFixedBottom = -1;
			RectangularSelectionFixedLeft = -1;
			RectangularSelectionFixedRight = -1;
		}

		private bool IsCellInBounds(int row, int column) =>
			row >= 0 && row < ResRows.Count && column >= 0 && column < ResColumns.Count;

		/// <summary>
		/// Returns false with no alert when there is no selection. The counts use long, so a
		/// product such as 1,000,000 rows by 5,000 columns cannot overflow before it is compared
		/// with the cell limit.
		/// </summary>
		private bool EnsureRectangularBulkLimits(string action)
		{
			if (!HasRectangularSelectionState) return false;
			long rowCount = (long)RectangularSelectionBottom - RectangularSelectionTop + 1;
			long columnCount = (long)RectangularSelectionRight - RectangularSelectionLeft + 1;
			if (rowCount > RectangularSelectionMaxBulkRowCount || rowCount * columnCount > RectangularSelectionMaxBulkCellCount)
			{
				Alert.ShowInMain("The selected range is too large to " + action + " safely " +
					string.Format("(maximum {0:N0} rows ", RectangularSelectionMaxBulkRowCount) +
					string.Format("or {0:N0} cells).", RectangularSelectionMaxBulkCellCount),
					Localizer.Localized("Warning"));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Bumps the selection revision, repaints, and tells listeners about the change. For large
		/// row selections only one row goes to RowChanged: the active row, or the current row when
		/// no block exists. This avoids handing over every selected row.
		/// </summary>
		private void NativeRectangularSelectionChanged()
		{
			Interlocked.Increment(ref SelectionRevisionValue);
			NativeHost.InvalidateGrid();
			if (Selection.SelectedRowCount <= RectangularSelectionMaxNotifiedRowCount)
				RowDidChange();
			else
			{
				int selectionRow = RectangularSelectionActiveRow >= 0 ? RectangularSelectionActiveRow : Selection.Current.Row;
				var selectedRows = new List<RowInterface>(1);
				if (selectionRow >= 0 && selectionRow < ResRows.Count)
					selectedRows.Add(ResRows[selectionRow]);
				RowChanged?.Invoke(selectedRows, ResColumns, Type, Table);
			}
			ValidateActionControls?.Invoke(this, EventArgs.Empty);
			if (WorkspaceWindow.Quicklook != null && Selection.Current.IsValid) ShowQuickLookCurrent();
			// The quick-set display is queued at Input priority rather than shown inside the
			// selection-change call.
			if (Keyboard.Modifiers == ModifierKeys.Alt && (Type == RowType.Data || Type == RowType.View))
				Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(ShowQuickSetCurrent));
		}

		private void CopySelectedCells() => CopySelectedCellsAs(SelectedCellCopyFormat.Tsv);

		/// <summary>
		/// The Json format wraps the per-row JSON lines in brackets, one row per line.
		/// InsertStatement is refused for overview grids. When no table is detected it falls back
		/// to an unnamed table item for the current database.
		/// </summary>
		private void CopySelectedCellsAs(SelectedCellCopyFormat format)
		{
			List<ColumnInterface> columns;
			List<RowInterface> rows;
			if (!TryGetRectangularSelectionContent(out rows, out columns)) return;
			string text;
			switch (format)
			{
				case SelectedCellCopyFormat.Json:
					text = "[" + Environment.NewLine +
						string.Join("," + Environment.NewLine, rows.Select(row => DatabaseHelper.GetJSONLine(DatabaseSv, row, columns, true))) +
						Environment.NewLine + "]";
					break;
				case SelectedCellCopyFormat.Markdown:
					text = BuildSelectedCellsMarkdown(rows, columns);
					break;
				case SelectedCellCopyFormat.Tsv:
					text = BuildSelectedCellsDelimited(rows, columns, "\t", false);
					break;
				case SelectedCellCopyFormat.TsvWithHeader:
					text = BuildSelectedCellsDelimited(rows, columns, "\t", true);
					break;
				case SelectedCellCopyFormat.Csv:
					text = BuildSelectedCellsDelimited(rows, columns, ",", false);
					break;
				case SelectedCellCopyFormat.CsvWithHeader:
					text = BuildSelectedCellsDelimited(rows, columns, ",", true);
					break;
				case SelectedCellCopyFormat.InsertStatement:
					var queryTable = GetQueryTable(null);
					if (queryTable.Type == RowType.Overview)
					{
						Alert.ShowInMain(Localizer.Localized("Not_support"), Localizer.Localized("Warning"));
						return;
					}
					var sqlTable = queryTable.Table ?? new SQLItem(string.Empty, string.Empty, string.Empty, "table", DatabaseSv.database);
					text = DatabaseHelper.GetSQLLines(DatabaseSv, sqlTable, rows, columns);
					break;
				default:
					text = BuildSelectedCellsDelimited(rows, columns, ",", false);
					break;
			}
			// The length limit applies to every format. Only plain Tsv takes the path that also
			// stores the structured cell matrix.
			if (text.Length > RectangularSelectionMaxClipboardTextLength)
			{
				Alert.ShowInMain("The selected cell content is too large to copy safely (maximum 64 MB).", Localizer.Localized("Warning"));
				return;
			}
			if (format == SelectedCellCopyFormat.Tsv) SaveRectangularCellsToClipboard(text, rows, columns);
			else SystemService.TrySaveToClipboard(text);
		}

		/// <summary>
		/// Returns the selected columns left to right and the rows top to bottom. As a side effect
		/// it may create a 1x1 selection from the current cell.
		/// </summary>
		private bool TryGetRectangularSelectionContent(out List<RowInterface> rows, out List<ColumnInterface> columns)
		{
			rows = new List<RowInterface>();
			columns = new List<ColumnInterface>();
			EnsureRectangularSelectionFromCurrentCell();
			if (!HasRectangularSelectionState || !EnsureRectangularBulkLimits("copy")) return false;
			for (int c = RectangularSelectionLeft; c <= RectangularSelectionRight; c++)
				columns.Add(ResColumns[c]);
			for (int r = RectangularSelectionTop; r <= RectangularSelectionBottom; r++)
				rows.Add(ResRows[r]);
			return rows.Count > 0 && columns.Count > 0;
		}

		private void EnsureRectangularSelectionFromCurrentCell()
		{
			if (HasRectangularSelectionState) return;
			TableContentV4Cell current = Selection.Current;
			if (IsCellInBounds(current.Row, current.Column)) SetSingleRectangularSelection(current.Row, current.Column);
		}

		/// <summary>
		/// Only the header cells are escaped here; each row line comes from GetCSVLine. Lines are
		/// joined with "\n", not Environment.NewLine.
		/// </summary>
		private static string BuildSelectedCellsDelimited(List<RowInterface> rows, List<ColumnInterface> columns, string delimiter, bool includeHeader)
		{
			var lines = new List<string>(rows.Count + (includeHeader ? 1 : 0));
			if (includeHeader)
				lines.Add(string.Join(delimiter, columns.Select(column => EscapeDelimitedCell(column.Name, delimiter))));
			foreach (RowInterface row in rows)
				lines.Add(DatabaseHelper.GetCSVLine(row, columns, string.Empty, delimiter, ".", false, false, true));
			return string.Join("\n", lines);
		}

		/// <summary>
		/// Quotes a value only when it contains the delimiter, a double quote, CR or LF, and
		/// doubles any inner quotes. For example, a"b becomes "a""b".
		/// </summary>
		private static string EscapeDelimitedCell(string value, string delimiter)
		{
			if (!value.Contains(delimiter) && value.IndexOf('"') < 0 && value.IndexOf('\r') < 0 && value.IndexOf('\n') < 0)
				return value;
			return "\"" + value.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Each column's width is the larger of its header length and its longest normalized cell.
		/// rows.Max needs at least one row, which the caller's content check guarantees.
		/// </summary>
		private static string BuildSelectedCellsMarkdown(List<RowInterface> rows, List<ColumnInterface> columns)
		{
			List<int> widths = columns
				.Select(column => Math.Max(column.Name.Length,
					rows.Max(row => NormalizeMarkdownCell(row.LastRaw(column.Index)).Length)))
				.ToList();
			var lines = new List<string>();
			lines.Add("| " + string.Join(" | ", columns.Select((column, index) => FillSpaces(NormalizeMarkdownCell(column.Name), widths[index], false))) + " |");
			// Each dash run is width + 2 so it also covers the single space on either side of each
			// cell.
			lines.Add("|" + string.Join("|", widths.Select(width => new string('-', width + 2))) + "|");
			foreach (RowInterface row in rows)
				lines.Add("| " + string.Join(" | ", columns.Select((column, index) => FillSpaces(NormalizeMarkdownCell(row.LastRaw(column.Index)), widths[index], column.IsNumeric() || column.IsMoney()))) + " |");
			return string.Join("\n", lines);
		}

		/// <summary>
		/// Null becomes empty. CRLF is replaced first so it turns into one &lt;br&gt;, not two.
		/// Pipes are escaped so they cannot split a table cell.
		/// </summary>
		private static string NormalizeMarkdownCell(string value) =>
			(value ?? string.Empty).Replace("\r\n", "<br>").Replace("\r", "<br>").Replace("\n", "<br>").Replace("|", "\\|");

		/// <summary>
		/// Stores the text in both Unicode and ANSI text formats, and the raw cell values as a JSON
		/// array of rows under the grid's own clipboard format. NUL characters are removed from the
		/// text formats only.
		/// </summary>
		private bool SaveRectangularCellsToClipboard(string text, List<RowInterface> rows, List<ColumnInterface> columns)
		{
			var pasteRows = new List<List<string>>(rows.Count);
			foreach (RowInterface row in rows)
				pasteRows.Add(columns.Select(column => row.LastRaw(column.Index)).ToList());

			string textValue = text.Replace("\0", string.Empty);
			string structureJson = JsonConvert.SerializeObject(pasteRows);
			if (structureJson.Length > RectangularSelectionMaxClipboardTextLength)
			{
				Alert.ShowInMain("The selected cell content is too large to copy safely (maximum 64 MB).", Localizer.Localized("Warning"));
				return false;
			}
			var payload = new DataObject();
			payload.SetData(DataFormats.UnicodeText, textValue);
			payload.SetData(DataFormats.Text, textValue);
			payload.SetData(RectangularSelectionClipboardFormat, structureJson);
			SystemService.TrySaveToClipboard(payload);
			return true;
		}

		/// <summary>
		/// Returns false only when the paste cannot start: read-only, no selection, overview grid,
		/// or size limits. Once it has read the clipboard it returns true, even after showing an
		/// error.
		/// </summary>
		private bool PasteSelectedCells()
		{
			EnsureRectangularSelectionFromCurrentCell();
			if (RefusesReadOnlyEdit() || !HasRectangularSelectionState || Type == RowType.Overview ||
				!EnsureRectangularBulkLimits("paste"))
				return false;

			int selectionRows = RectangularSelectionBottom - RectangularSelectionTop + 1;
			int selectionColumns = RectangularSelectionRight - RectangularSelectionLeft + 1;
			// The selection size is passed in along with the clipboard text. The size of the
			// copied range comes back through the out parameters.
			List<List<string>> pasteRows = ReadClipboardCellMatrix(ClipboardHelper.GetText(),
				selectionRows, selectionColumns, out bool clipboardTooLarge,
				out int sourceRows, out int sourceColumns);
			if (clipboardTooLarge)
			{
				Alert.ShowInMain("The clipboard content is too large to paste safely into selected cells.", Localizer.Localized("Warning"));
				return true;
			}
			// An empty clipboard matrix is treated as handled, with nothing changed.
			if (pasteRows.Count == 0 || sourceColumns == 0) return true;

			// Only the overlap is pasted. A 3x4 copied range into a 5x2 selection writes 3x2
			// cells, starting at the top-left.
			int targetRows = Math.Min(sourceRows, selectionRows);
			int targetColumns = Math.Min(sourceColumns, selectionColumns);
			if ((long)targetRows * targetColumns > RectangularSelectionMaxBulkCellCount)
			{
				Alert.ShowInMain("The pasted range exceeds the safe cell limit.", Localizer.Localized("Warning"));
				return true;
			}

			var pasteColumns = new List<PastedColumnTarget>(targetColumns);
			var structureCheckLockedColumns = new HashSet<int>();
			for (int offset = 0; offset < targetColumns; offset++)
			{
				ColumnInterface column = ResColumns[RectangularSelectionLeft + offset];
				// In multi-column pastes a structure-check-locked column is skipped. A default
				// placeholder keeps pasteColumns indexed by offset. In a single-column paste the
				// column goes through the normal check instead.
				if (targetColumns > 1 && IsStructureCheckLocked(column))
				{
					structureCheckLockedColumns.Add(offset);
					pasteColumns.Add(default(PastedColumnTarget));
					continue;
				}
				PastedColumnTarget columnTarget;
				string columnError;
				// One column that cannot be edited cancels the whole paste before any cell is
				// built.
				if (!TryCreatePastedColumnTarget(column, out columnTarget, out columnError))
				{
					Alert.ShowInMain(columnError, Localizer.Localized("Error"));
					return true;
				}
				pasteColumns.Add(columnTarget);
			}

			var targets = new List<PastedCellTarget>(targetRows * targetColumns);
			for (int r = 0; r < targetRows; r++)
			{
				List<string> sourceRow = pasteRows[r];
				for (int c = 0; c < targetColumns; c++)
				{
					if (structureCheckLockedColumns.Contains(c)) continue;

					// Copied rows shorter than the target width are padded with empty strings.
					string sourceValue = c < sourceRow.Count ? sourceRow[c] : string.Empty;
					int rowIndex = RectangularSelectionTop + r;
					PastedCellTarget target;
					string targetError;
					// Any invalid cell cancels the whole paste. Nothing is written because targets
					// are applied only after both loops finish.
					if (!TryCreatePastedCellTarget(rowIndex, pasteColumns[c], sourceValue, out target, out targetError))
					{
						Alert.ShowInMain(targetError, Localizer.Localized("Error"));
						return true;
					}
					// Unchanged cells are dropped so the undo entry and the update lists hold only
					// real edits.
					if (WouldPastedCellChange(target)) targets.Add(target);
				}
			}

			ApplyPastedCellTargets(targets);
			// Tells the user that part of the copied range was cut off. This only happens when the
			// copied range was larger than the selection in either direction.
			if (sourceRows > selectionRows || sourceColumns > selectionColumns)
				Alert.ShowInMain(string.Format("Copied range: {0} x {1}.\n", sourceRows, sourceColumns) +
					string.Format("Selected range: {0} x {1}.\n", selectionRows, selectionColumns) +
					string.Format("MelsaVel pasted the top-left {0} x ", targetRows) +
					string.Format("{0} area.\nCopied cells outside the selected area were not pasted.", targetColumns),
					Localizer.Localized("Paste_to_selected_cells"));
			return true;
		}

		/// <summary>
		/// The order matters: any pending sort is cancelled first, and the undo entry is recorded
		/// before any value is written. Then each target is applied through the optional delegate,
		/// or the default one. Last, each table and row type registers its distinct edited rows for
		/// update before the grid repaints and listeners are told.
		/// </summary>
		private void ApplyPastedCellTargets(List<PastedCellTarget> targets, Action<PastedCellTarget> apply = null)
		{
			if (targets.Count == 0) return;
			CancelPendingSort();
			DatabaseSv.AddUndoStack(targets.Select(target => ((target.Table, target.Type, target.Row, target.Column))).ToList(),
				ActionType.Modified);
			Action<PastedCellTarget> applyTarget = apply ?? ApplyPastedCellTarget;
			foreach (PastedCellTarget target in targets)
				applyTarget(target);
			foreach (var group in targets.GroupBy(target => new { target.Table, target.Type }))
				group.Key.Table.AddUpdateRows(group.Select(target => target.Row).Distinct().ToList(), group.Key.Type);
			NativeHost.InvalidateGrid();
			RowDataChanged?.Invoke(this, EventArgs.Empty);
			RowDidChange();
		}

		/// <summary>
		/// Starts with a general "editing not supported" error that the specific checks overwrite.
		/// Returns false for unsupported row types, trigger "created" columns and "foreign_key"
		/// columns. Views are accepted only when the table item's type is "view".
		/// </summary>
		private bool TryCreatePastedColumnTarget(ColumnInterface column, out PastedColumnTarget target, out string error)
		{
			target = default(PastedColumnTarget);
			error = Localizer.Localized("MelsaVel_does_not_support_editing_this_content");
			QueryTable queryTable = GetQueryTable(column);
			SQLItem table = queryTable.Table;
			if (table == null)
			{
				error = Localizer.Localized("Cant_detect_table");
				return false;
			}

			RowType type = queryTable.Type;
			if ((type != RowType.Data && type != RowType.Overview && type != RowType.Index && type != RowType.Check &&
				type != RowType.Trigger && !(type == RowType.View && table.Type == "view")) ||
				(type == RowType.Trigger && column.Name == "created") ||
				column.Name == "foreign_key")
			{
				return false;
			}
			// Moving column positions in the structure grid needs driver support, which is read
			// from the database's AllowAlterColumnPosition flag.
			if (column.Name == "ordinal_position" && type == RowType.Overview && DatabaseSv.database?.AllowAlterColumnPosition != true)
			{
				error = Localizer.Localized("This_driver_not_support_changing_column_position");
				return false;
			}
			// In the structure grid, the check column can be edited only for a table that is still
			// being inserted.
			if (type == RowType.Overview && column.Name == "check" && !table.WillInsert)
			{
				error = CheckEditMessage();
				return false;
			}
			// Check rows need a database whose check support is Editable, and their column_name
			// column is never pasted.
			if (type == RowType.Check)
			{
				if (SQLCheck.Support(DatabaseSv.database) != SQLCheckSupport.Editable)
				{
					error = Localizer.Localized("Check_database_cant_change");
					return false;
				}
				if (column.Name == "column_name") return false;
			}

			target = new PastedColumnTarget(column, table, type);
			return true;
		}

		private bool TryCreatePastedCellTarget(int rowIndex, PastedColumnTarget columnTarget, string value, out PastedCellTarget target, out string error)
		{
			target = default(PastedCellTarget);
			error = Localizer.Localized("Cant_edit_this_row");
			// A row index outside the result rows fails with the default "cannot edit this row"
			// error.
			if (rowIndex < 0 || rowIndex >= ResRows.Count) return false;

			RowInterface row = ResRows[rowIndex];
			if (columnTarget.Type == RowType.Check && SQLCheck.IsReadOnlyRow(row))
			{
				error = Localizer.Localized("Check_part_of_column");
				return false;
			}
			// For a data table with a primary key, the result row must contain every key column,
			// matched by original name. Rows with no column list skip this check.
			if (columnTarget.Type == RowType.Data && columnTarget.Table.Primary.Count > 0)
			{
				if (row.AllColumns.Count > 0 && (columnTarget.Table.Primary.Any(primary => !row.AllColumns.Select(column => column.Org_Name).Contains(primary))))
				{
					error = Localizer.Localized("The_table_has_primary_key_but_the_result_not_contains_primary_key");
					return false;
				}
			}

			int? structureDisplayRank = null;
			// Pasting a column position needs an integer: "3" gives rank 3, while "abc" fails with
			// "Invalid value".
			if (columnTarget.Column.Name == "ordinal_position" && columnTarget.Type == RowType.Overview)
			{
				int rank;
				if (!int.TryParse(value, out rank))
				{
					error = "Invalid value";
					return false;
				}
				structureDisplayRank = rank;
			}

			target = new PastedCellTarget(row, columnTarget.Column, columnTarget.Table, columnTarget.Type, value, structureDisplayRank);
			return true;
		}

		/// <summary>
		/// Compares the new value with the cell's current raw value. A rank is compared as its
		/// decimal string. For non-string columns an empty value or "NULL" in any case counts as
		/// null, so pasting "null" over a numeric null is no change. Everything else is an exact
		/// string comparison.
		/// </summary>
		private static bool WouldPastedCellChange(PastedCellTarget target)
		{
			string oldValue = target.Row.LastRaw(target.Column.Index);
			if (target.StructureDisplayRank.HasValue)
				return oldValue != target.StructureDisplayRank.Value.ToString();
			if (target.Value == null)
				return oldValue != null;
			if (!target.Column.IsString() &&
				(target.Value.Length == 0 || target.Value.Equals("NULL", StringComparison.OrdinalIgnoreCase)))
				return oldValue != null;
			return oldValue != target.Value;
		}
	}
}
