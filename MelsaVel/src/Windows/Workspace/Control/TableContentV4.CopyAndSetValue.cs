/*
 * Handles the grid's clipboard copy and paste, quick value setting, column order and width resets,
 * result export and column default editing. Every copy path formats a snapshot of the selected
 * rows in the ordered columns as delimited text, JSON, SQL, Markdown or a comma-separated value
 * list, then saves it to the clipboard. Paste parses tab-separated clipboard text into new rows
 * appended to ResRows. Value setting resolves each cell of the rectangular selection to a constant
 * or raw edit, adds one undo entry, applies the edits, then registers the changed rows with their
 * tables. Column default editing opens a popup whose callback writes the chosen default and an
 * optional sequence into the row.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using SkiaSharp;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using GenerativeAI.Models;
using GenerativeAI;

namespace MelsaVel.Source.Windows.Workspace.Control;

public sealed partial class TableContentV4 : Grid, PluginDelegate
{
    /// <summary>
    /// Only Data and View grids with a valid, editable current cell get a menu. Columns with a
    /// non-empty Define list offer those values plus NULL and DEFAULT. Other columns offer EMPTY
    /// for strings, NULL, DEFAULT, NOW() for moment columns and a manual input item that raises
    /// OpenRowDetailHandler. Each item passes a keyword to SetCurrentValue, and
    /// TryResolveSelectedCellEditValue decides later how that keyword is stored.
    /// </summary>
    internal void ShowQuickSetCurrent()
    {
        if (Type != RowType.Data && Type != RowType.View) return;
        TableContentV4Cell CurrentCell = Selection.Current;
        if (!CurrentCell.IsValid || RefusesReadOnlyEdit()) return;
        ColumnInterface Column = ResColumns[CurrentCell.Column];
        var contextMenu = new TableContentV4AltContextMenu();
        if (Column.DefinedType?.Define is { Count: > 0 } valueDefine)
        {
            AddValueItems(contextMenu, valueDefine, SetCurrentValue);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(ItemWithHeader(Localizer.Localized("NULL"), delegate
            {
                SetCurrentValue("NULL");
            }));
            contextMenu.Items.Add(ItemWithHeader(Localizer.Localized("DEFAULT"), delegate
            {
                SetCurrentValue("DEFAULT");
            }));
        }
        else
        {
            if (Column.IsString())
            {
                contextMenu.Items.Add(ItemWithHeader(Localizer.Localized("EMPTY"), delegate
                {
                    SetCurrentValue("EMPTY");
                }));
                contextMenu.Items.Add(new Separator());
            }
            contextMenu.Items.Add(ItemWithHeader(Localizer.Localized("NULL"), delegate
            {
                SetCurrentValue("NULL");
            }));
            contextMenu.Items.Add(ItemWithHeader(Localizer.Localized("DEFAULT"), delegate
            {
                SetCurrentValue("DEFAULT");
            }));
            if (Column.IsMoment())
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(ItemWithHeader(Localizer.Localized("NOW()"), delegate
                {
                    SetCurrentValue("NOW()");
                }));
            }
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(Item("Manual_input_dots", delegate
            {
                OpenRowDetailHandler?.Invoke(this, EventArgs.Empty);
            }));
        }

        // The menu opens at the bottom-left corner of the current cell.
        OpenContextMenuAt(PrepareContextMenu(contextMenu), NativeHost.CellBottomLeftDip(Selection.Current.Row, Selection.Current.Column));
    }

    /// <summary>
    /// Puts columns back in Index order while each column keeps its width.
    /// </summary>
    private void ResetColumnPositions()
    {
        // Widths are keyed by column object because ColumnLayout is indexed by position, and
        // positions change once the columns are sorted.
        var widths = ResColumns.Select((column, index) => new { Column = column, Width = ColumnLayout[index] })
            .ToDictionary(item => item.Column, item => item.Width);
        if (UnfilteredColumns != null)
        {
            UnfilteredColumns.Sort((ColumnInterface left, ColumnInterface right) => left.Index.CompareTo(right.Index));
            ResColumns.Clear();
            // When an unfiltered list exists, ResColumns is rebuilt through VisibleColumnsFrom, so
            // columns filtered out before stay out.
            ResColumns.AddRange(VisibleColumnsFrom(UnfilteredColumns));
        }
        else
            ResColumns.Sort((ColumnInterface left, ColumnInterface right) => left.Index.CompareTo(right.Index));
        // With positions holding Index 2, 0, 1 at widths 50, 80, 30, the sorted order 0, 1, 2 gets
        // widths 80, 30, 50.
        ColumnLayout.Reset(ResColumns.Select(column => widths[column]).ToList());
        // Cached positions follow the old order, so they are dropped before the host redraws.
        CachedColumnPosition.Clear();
        NativeHost.DataChanged(false, true);
        RaiseColumnDisplayIndexChanged();
    }

    private void ResetColumnWidths()
    {
        // Cached sizes are cleared first so the rebuild cannot reuse the old entries.
        CachedColumnSize.Clear();
        RebuildColumnLayout();
    }

    internal void NativeResetColumnWidths()
    {
        // An open cell edit must commit first; if the commit fails, the widths stay as they are.
        if (IsEditingCell && !CommitEdit()) return;
        ResetColumnWidths();
    }

    private void PasteRowsFromClipboard()
    {
        // Overview grids, read-only grids and a failed editing check all stop the paste before the
        // clipboard is read.
        if (Type == RowType.Overview || RefusesReadOnlyEdit() || RefusesCheckEditing(null)) return;
        string clipboardText = ClipboardHelper.GetText();
        if (!string.IsNullOrEmpty(clipboardText))
            CreateRowsFromTsv(clipboardText, includePrimary: true);
    }

    private void CreateRowsFromTsv(string value, bool includePrimary)
    {
        CancelPendingSort();
        // Stays -1 until a row is added, then holds the index of the first new row; with 10
        // existing rows, three accepted lines become rows 10 to 12 and num is 10.
        int num = -1;
        using (StringReader reader = new StringReader(value))
        {
            using CsvReader csvReader = new CsvReader(reader, new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture) {
            HasHeaderRecord = false,
            Delimiter = "\t",
            Quote = '"',
            BadDataFound = delegate
            {
            } });
            // Tab is the delimiter with no header row, and the empty BadDataFound handler lets
            // malformed quoting pass without throwing.
            while (csvReader.Read())
            {
                List<string> list = csvReader.Parser.Record.Select(DecodePastedTsvField).ToList();
                // Lines that TryAddEmptyRow rejects are skipped without stopping the paste.
                if (TryAddEmptyRow(list, includePrimary, out RowInterface newRow))
                {
                    if (num < 0)
                        num = ResRows.Count;
                    ResRows.Add(newRow);
                    TrackNaturalRowAdded(newRow);
                }
            }
        }
        // Everything below runs only if at least one row was added: the data generation is bumped
        // atomically, the selection starts at the first new row in column 0, and that cell is
        // scrolled into view.
        if (num >= 0)
        {
            Interlocked.Increment(ref DataGeneration);
            Selection.Select(num, 0, ResRows.Count, ResColumns.Count);
            SetSingleRectangularSelection(num, 0);
            NativeHost.EnsureCellVisible(num, 0);
            NativeHost.DataChanged(false, true);
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
        }
    }

    /// <summary>
    /// Only the first character is removed from a field that starts with a double quote, so "NULL
    /// comes back as the text NULL. A field equal to NULL in any letter case becomes null, and
    /// every other field is kept unchanged.
    /// </summary>
    private static string DecodePastedTsvField(string data)
    {
        if (data.Length > 0 && data[0] == '\"')
            return data.Substring(1);
        if (data.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            return null;
        return data;
    }

    /// <summary>
    /// Header names go through AddQuote with an empty quote string, each row is formatted by
    /// GetCSVLine, and lines are joined with a bare newline. Nothing reaches the clipboard when no
    /// row is selected.
    /// </summary>
    private void CopyRows(string delimiter, bool quoteValues, bool includeHeader)
    {
        List<RowInterface> selectedRows = SelectedRowsSnapshot();
        if (selectedRows.Count == 0) return;
        List<ColumnInterface> orderedColumns = GetOrderedColumns();
        var lines = new List<string>(selectedRows.Count + (includeHeader ? 1 : 0));
        if (includeHeader)
            lines.Add(string.Join(delimiter, orderedColumns.Select(column => DatabaseUtils.AddQuote(column.Name, string.Empty))));
        foreach (var row in selectedRows)
            lines.Add(DatabaseHelper.GetCSVLine(row, orderedColumns, string.Empty, delimiter, ".", quoteValues, false, true));
        SystemService.TrySaveToClipboard(string.Join("\n", lines));
    }

    /// <summary>
    /// When no rows are selected, the row holding the current cell is used instead. Null becomes
    /// NULL, and values in non-numeric columns are wrapped in single quotes, so values 1, null and
    /// 3 in a numeric column copy as "1, NULL, 3".
    /// </summary>
    private void CopyCurrentColumnValues()
    {
        TableContentV4Cell current = Selection.Current;
        if (!current.IsValid || current.Column >= ResColumns.Count) return;
        ColumnInterface col = ResColumns[current.Column];
        var data = SelectedRowsSnapshot();
        if (data.Count == 0 && current.Row < ResRows.Count) data.Add(ResRows[current.Row]);
        var items = from row in data
                    let value = row.LastRaw(col.Index) ?? "NULL"
                    select (!col.IsNumeric()) ? DatabaseUtils.AddQuote(value, "'") : value;
        SystemService.TrySaveToClipboard(string.Join(", ", items));
    }

    /// <summary>
    /// Each row becomes one JSON line, and the lines are joined with a comma and newline inside
    /// brackets. With no selected rows the text is only the brackets around an empty line.
    /// </summary>
    private void CopyAsJson()
    {
        IEnumerable<string> values = from row in SelectedRowsSnapshot()
                                     select DatabaseHelper.GetJSONLine(DatabaseSv, row, GetOrderedColumns());
        SystemService.TrySaveToClipboard("[" + Environment.NewLine + string.Join("," + Environment.NewLine, values) + Environment.NewLine + "]");
    }

    private void CopyAsSql()
    {
        QueryTable value = GetQueryTable(null);
        // An Unknown query type cannot be written as SQL, so a warning is shown and the clipboard
        // is left alone.
        if (value.Type == RowType.Unknown)
        {
            Alert.ShowInMain(Localizer.Localized("Not_support"), Localizer.Localized("Warning"));
        }
        else
        {
            // When no table is known, an SQLItem with empty names, the kind "table" and the
            // current database is built so GetSQLLines still has a target.
            SQLItem sQLItem = value.Table ?? new SQLItem(string.Empty, string.Empty, string.Empty, "table", DatabaseSv.database);
            string sQLLines = DatabaseHelper.GetSQLLines(DatabaseSv, sQLItem, SelectedRowsSnapshot(), GetOrderedColumns());
            SystemService.TrySaveToClipboard(sQLLines);
        }
    }

    private void CopyAsMarkdown()
    {
        List<RowInterface> rows = SelectedRowsSnapshot();
        if (rows.Count == 0) return;
        List<ColumnInterface> orderedColumns = GetOrderedColumns();
        // Each column is as wide as its name or its longest raw value, whichever is longer, with
        // null counted as empty.
        var widths = orderedColumns.Select(column => Math.Max(column.Name.Length, rows.Max(row => (row.LastRaw(column.Index) ?? string.Empty).Length))).ToList();
        string header = "| " + string.Join(" | ", orderedColumns.Select((column, index) => FillSpaces(column.Name.Replace("|", "\\|"), widths[index], false))) + " |";
        // Each dash run is two longer than the width to cover the space on both sides of a cell.
        // For a column "id" holding "7" and "123", the width is 3, the header is "| id  |", the
        // divider is "|-----|" and the rows are "|   7 |" and "| 123 |".
        string divider = "|" + string.Join("|", widths.Select(width => new string('-', width + 2))) + "|";
        var lines = new List<string> { header, divider };
        foreach (var row in rows)
            lines.Add("| " + string.Join(" | ", orderedColumns.Select((column, index) => FillSpaces((row.LastRaw(column.Index) ?? string.Empty).Replace("|", "\\|"), widths[index], column.IsNumeric() || column.IsMoney()))) + " |");
        SystemService.TrySaveToClipboard(string.Join("\n", lines));
    }

    private static string FillSpaces(string value, int length, bool right)
    {
        // A value longer than the target length gets no padding and is not cut.
        int num = Math.Max(0, length - value.Length);
        if (!right)
            return value + new string(' ', num);
        return new string(' ', num) + value;
    }

    private void SetCurrentValue(string value)
    {
        // Keywords from the quick-set menu are never forced to be constants.
        SetCurrentValue(value, false);
    }

    private void SetCurrentValue(string value, bool asConstant)
    {
        if (RefusesReadOnlyEdit()) return;
        CancelPendingSort();
        // A selection is built from the current cell if none exists, then checked against the bulk
        // size limits.
        EnsureRectangularSelectionFromCurrentCell();
        if (!HasRectangularSelectionState || !EnsureRectangularBulkLimits("set a value on")) return;

        var columns = new List<PastedColumnTarget>();
        // Each selected column is resolved to a target once; the first failure shows an alert and
        // stops before any cell is touched.
        for (int column = RectangularSelectionLeft; column <= RectangularSelectionRight; column++)
        {
            if (!TryCreatePastedColumnTarget(ResColumns[column], out PastedColumnTarget columnTarget, out string errorMessage))
            {
                Alert.ShowInMain(errorMessage, Localizer.Localized("Error"));
                return;
            }
            columns.Add(columnTarget);
        }

        var targets = new List<SelectedCellValueTarget>();
        for (int row = RectangularSelectionTop; row <= RectangularSelectionBottom; row++)
        {
            RowInterface rowInterface = ResRows[row];
            foreach (PastedColumnTarget columnTarget in columns)
            {
                var target = new SelectedCellValueTarget(rowInterface, columnTarget.Column, columnTarget.Table, columnTarget.Type);
                // This first pass only checks and collects, so a value that does not fit any cell
                // aborts the whole operation with nothing changed. Cells that already hold the
                // value are left out.
                if (!TryResolveSelectedCellEditValue(target, value, asConstant, out SelectedCellEditValue resolved))
                {
                    Alert.ShowInMain($"The value cannot be applied to column '{target.Column.Name}'.", Localizer.Localized("Error"));
                    return;
                }
                if (WouldSelectedCellValueChange(target, resolved))
                    targets.Add(target);
            }
        }
        // With nothing to change, no undo entry is made and no change events are raised.
        if (targets.Count == 0) return;
        // All targets go into one undo entry, added before any cell changes.
        DatabaseSv.AddUndoStack(targets.Select(target => (target.Table, target.Type, target.Row, target.Column)).ToList(), ActionType.Modified);

        foreach (var target in targets)
        {
            // The second resolve gets the same result as the first, since it depends only on the
            // target and the same value.
            if (!TryResolveSelectedCellEditValue(target, value, asConstant, out SelectedCellEditValue edit))
                continue;
            ApplySelectedCellValue(target, edit);
        }
        // Rows are registered once per table and grid type; three rows across two columns of one
        // table give six targets but one call with three distinct rows.
        foreach (var table in targets.GroupBy(target => (target.Table, target.Type)))
        {
            var distinctRows = table.Select(target => target.Row).Distinct().ToList();
            table.Key.Item1.AddUpdateRows(distinctRows, table.Key.Item2);
        }
        NativeHost.InvalidateGrid();
        RowDataChanged?.Invoke(this, EventArgs.Empty);
        RowDidChange();
    }

    /// <summary>
    /// Maps a value to an edit in which IsConstant chooses UpdateConstant over Update; returning
    /// false means the value does not fit the cell. The checks run in order, and asConstant
    /// overrides them all.
    /// </summary>
    private static bool TryResolveSelectedCellEditValue(SelectedCellValueTarget target, string value, bool asConstant, out SelectedCellEditValue edit)
    {
        if (asConstant)
        {
            edit = new SelectedCellEditValue(isConstant: true, value);
            return true;
        }

        // EMPTY becomes an empty string and is accepted only in string columns.
        if (value == "EMPTY")
        {
            edit = new SelectedCellEditValue(isConstant: false, string.Empty);
            return target.Column.IsString();
        }

        if (value == "NULL")
        {
            edit = new SelectedCellEditValue(isConstant: false, null);
            return true;
        }

        // DEFAULT is stored as a constant, not as the text DEFAULT.
        if (value == "DEFAULT")
        {
            edit = new SelectedCellEditValue(isConstant: true, "DEFAULT");
            return true;
        }

        // In the structure grid, a timestamp keyword in column_default is stored as plain text in
        // the definition.
        if (target.Type == RowType.Structure && target.Column.Name == "column_default" && (value == "NOW()" || value == "CURRENT_TIMESTAMP"))
        {
            edit = new SelectedCellEditValue(isConstant: false, value);
            return true;
        }

        // Type names in the structure grid and trigger event and timing values are stored as given
        // text.
        if ((target.Type == RowType.Structure && target.Column.Name == "data_type") ||
            (target.Type == RowType.Trigger && (target.Column.Name == "event" || target.Column.Name == "timing")))
        {
            edit = new SelectedCellEditValue(isConstant: false, value);
            return true;
        }

        // A value from the column's Define list is stored as raw text.
        if (target.Column.DefinedType?.Define is { Count: > 0 } define && define.Contains(value))
        {
            edit = new SelectedCellEditValue(isConstant: false, value);
            return true;
        }

        // Timestamp keywords outside these cases are constants and are accepted only in moment
        // columns.
        if (value == "NOW()" || value == "CURRENT_TIMESTAMP")
        {
            edit = new SelectedCellEditValue(isConstant: true, value);
            return target.Column.IsMoment();
        }

        // Any other value is stored as a constant.
        edit = new SelectedCellEditValue(isConstant: true, value);
        return true;
    }

    private static bool WouldSelectedCellValueChange(SelectedCellValueTarget target, SelectedCellEditValue edit)
    {
        // A constant edit changes the cell only if the stored constant differs, compared as string
        // values.
        if (edit.IsConstant)
            return target.Row.Constant(target.Column.Index) != edit.Value;
        // A raw edit counts as a change when the cell holds any constant, even if the raw text
        // matches; raw "5" with no constant and a raw edit of "5" is skipped.
        return target.Row.Constant(target.Column.Index) != null ||
               target.Row.LastRaw(target.Column.Index) != edit.Value;
    }

    private static void ApplySelectedCellValue(SelectedCellValueTarget target, SelectedCellEditValue edit)
    {
        if (edit.IsConstant)
        {
            target.Row.UpdateConstant(edit.Value, target.Column.Index);
            return;
        }

        target.Row.Update(edit.Value, target.Column.Index);
    }

    private void ExportCurrentResult()
    {
        // All rows in ResRows are exported, not only the selection, in the ordered columns. The
        // dialog is modal and owned by the hosting window.
        ExportResultWindow exportResultWindow = new ExportResultWindow(DatabaseSv, Table, ResRows, GetOrderedColumns())
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        exportResultWindow.ProgressBar.Owner = System.Windows.Window.GetWindow(this);
        exportResultWindow.ShowDialog();
    }

    private void ShowQuickLookCurrent()
    {
        ShowQuickLook(Selection.Current);
    }

    private void ShowColumnDefaultWindowCurrent()
    {
        CancelPendingSort();
        TableContentV4Cell CurrentCell = Selection.Current;
        if (!CurrentCell.IsValid || CurrentCell.Row >= ResRows.Count || CurrentCell.Column >= ResColumns.Count) return;
        if (RefusesReadOnlyEdit()) return;
        // An open cell edit must commit first; if the commit fails, the window is not opened.
        if (IsEditingCell && !CommitEdit(false))
            return;
        RowInterface row = ResRows[CurrentCell.Row];
        ColumnInterface column = ResColumns[CurrentCell.Column];
        var queryTable = GetQueryTable(column);
        SQLItem table = queryTable.Table;
        if (table == null) return;
        RowType type = queryTable.Type;

        System.Windows.Window parent = System.Windows.Window.GetWindow(this);
        // The host window stays dimmed until the popup's callback runs.
        if (parent != null)
            parent.Opacity = 0.75;

        new ColumnDefaultWindow(column, row, table, DatabaseSv, delegate (IColumnDefaultValue newValue, ColumnDefaultWindow.ColumnDefaultType defaultType)
        {
            if (parent != null)
                parent.Opacity = 1;
            // Focus returns to the grid through the dispatcher after a 50 ms delay.
            Task.Delay(50).ContinueWith((task) => Dispatcher.BeginInvoke(NativeHost.FocusGrid));

            string oldValue = row.LastRaw(column.Index);
            string newSequenceValue = null;
            bool isString = true;
            string newSequence = null;
            // A plain string is stored raw and clears any pending sequence. An expression is
            // stored as a constant. A sequence name becomes a nextval constant with quotes
            // doubled, so o'seq gives nextval('o''seq'::regclass), and is queued in new_sequence
            // only when CreateIfNeeded is set. Any other value, or a blank sequence name, ends the
            // callback with nothing changed.
            switch (newValue)
            {
                case ColumnDefaultStringValue stringValue:
                    newSequenceValue = stringValue.Value;
                    isString = false;
                    newSequence = "";
                    break;
                case ColumnDefaultExpressionValue expressionValue:
                    newSequenceValue = expressionValue.Expression;
                    newSequence = "";
                    break;
                case ColumnDefaultSequenceValue sequenceValue when !string.IsNullOrWhiteSpace(sequenceValue.Sequence):
                    newSequenceValue = $"nextval('{sequenceValue.Sequence.Replace("'", "''")}'::regclass)";
                    newSequence = sequenceValue.CreateIfNeeded ? sequenceValue.Sequence : "";
                    break;
                default:
                    return;
            }
            // Nothing is changed when the text is the same and the cell is unmodified or already
            // stored the same way, constant or raw. Nothing is changed either when a null old
            // value meets an empty new one. Old raw "abc" with no constant and a new string "abc"
            // is skipped.
            if ((newSequenceValue == oldValue && (!row.IsModified(column.Index) || isString == (row.Constant(column.Index) != null))) ||
                (oldValue == null && string.IsNullOrEmpty(newSequenceValue)))
                return;

            // The undo entry is added before the sequence and value are written.
            DatabaseSv.AddUndoStack(table, type, row, column, ActionType.Modified);

            SetNewSequence(row, newSequence);

            if (isString)
                row.UpdateConstant(newSequenceValue, column.Index);
            else
                row.Update(newSequenceValue, column.Index);

            table.AddUpdateRow(type, row);
            NativeHost.InvalidateGrid();
            RowDataChanged?.Invoke(this, EventArgs.Empty);
            RowDidChange();
        }).ShowAt(ScreenUtils.GetActualFromPointInScreen(PointToScreen(NativeHost.CellBottomLeftDip(CurrentCell.Row, CurrentCell.Column))), 0, VerticalPopupPosition.Bottom);
    }

    /// <summary>
    /// Keeps an extra new_sequence text column on the row; null leaves it alone and an empty string
    /// clears it. If the column is missing and the value is empty, there is nothing to clear, so no
    /// column is added.
    /// </summary>
    private static void SetNewSequence(RowInterface row, string sequence)
    {
        if (sequence == null) return;
        if (!row.AllColumns.Any(item => item.Name == "new_sequence"))
        {
            if (sequence.Length == 0) return;
            // The new column goes after the highest index, so indexes 0 to 4 put it at 5, and an
            // empty row puts it at 0.
            int position = row.AllColumns.Count == 0 ? 0 : row.AllColumns.Max(item => item.Index) + 1;
            row.Add("new_sequence", position, -1, DataType.PG_text);
        }
        row.Update("new_sequence", sequence);
    }
}
