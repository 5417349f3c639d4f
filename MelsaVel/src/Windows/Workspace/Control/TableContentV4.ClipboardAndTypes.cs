/*
 * Turns clipboard content into a size-capped matrix of cell strings and writes pasted values into
 * grid rows according to each column's type. It also defines the immutable holders and comparers
 * the grid uses for paste targets, sorting, selection snapshots, colours and jump results. When
 * reading the clipboard, a structured JSON format is tried first and tab-delimited text is the
 * fallback. Both paths enforce the same text-length and total-cell caps, and on overflow they
 * return an empty matrix with a flag set. GridJumpTablePages keeps at most one pending page jump.
 * LoadJumpPage stores it, and DidFinishLoad must be called after the load for its completion
 * callback to run.
 */
using ExtendedNumerics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public sealed partial class TableContentV4 : Grid, PluginDelegate
    {
        /// <summary>
        /// Writes one pasted value into its row. A non-null StructureDisplayRank takes priority and
        /// ignores Value completely. Otherwise the checks run in order: null clears the cell,
        /// string columns take the text verbatim, and other columns turn empty or NULL (any case)
        /// into null. Date/time columns store CURRENT_TIMESTAMP or NOW() as a constant, and
        /// anything else is stored as raw text. Example: "null" into a numeric column becomes
        /// Update(null), while "NULL" into a text column stays the literal word.
        /// </summary>
        private static void ApplyPastedCellTarget(PastedCellTarget target)
        {
            if (target.StructureDisplayRank is int rank)
            {
                // Clears the table's display-order override before applying the rank. The method
                // then returns without touching the cell value.
                target.Table.ColumnDisplayOrderOverride = null;
                target.Table.ApplyStructureColumnDisplayRank(target.Row, rank, false);
                return;
            }

            if (target.Value == null)
            {
                target.Row.Update(null, target.Column.Index);
            }
            else if (target.Column.IsString())
            {
                target.Row.Update(target.Value, target.Column.Index);
            }
            else if (target.Value.Length == 0 || target.Value.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                target.Row.Update(null, target.Column.Index);
            }
            else if (target.Column.IsMoment() && (target.Value.Equals("CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase) || target.Value.Equals("NOW()", StringComparison.OrdinalIgnoreCase)))
            {
                target.Row.UpdateConstant(target.Value, target.Column.Index);
            }
            else
            {
                target.Row.Update(target.Value, target.Column.Index);
            }
        }

        /// <summary>
        /// Returns at most maxRows rows, each cut to at most maxColumns cells. sourceRowCount and
        /// sourceColumnCount report the full clipboard size before truncation, so callers can see
        /// what was cut off. Text over the length cap, or kept cells over the bulk cap, set
        /// exceededLimit and return an empty matrix. Non-positive limits return an empty matrix
        /// with zero counts and no flag.
        /// </summary>
        private static List<List<string>> ReadClipboardCellMatrix(
            string clipboardText,
            int maxRows,
            int maxColumns,
            out bool exceededLimit,
            out int sourceRowCount,
            out int sourceColumnCount)
        {
            exceededLimit = false;
            sourceRowCount = 0;
            sourceColumnCount = 0;
            var matrix = new List<List<string>>();
            // Counts only the cells actually kept after column truncation, summed across rows. A
            // long keeps the running total from overflowing before it is compared with
            // RectangularSelectionMaxBulkCellCount.
            long parsedCellCount = 0;
            if (maxRows <= 0 || maxColumns <= 0)
            {
                return matrix;
            }

            // The structured clipboard format wins over clipboardText whenever it deserializes to
            // a non-null list. The clipboardText argument is then ignored.
            if (ClipboardHelper.GetData(RectangularSelectionClipboardFormat) is string structuredText)
            {
                // An oversized structured payload is rejected outright and does not fall back to
                // the plain text.
                if (structuredText.Length > RectangularSelectionMaxClipboardTextLength)
                {
                    exceededLimit = true;
                    return matrix;
                }

                try
                {
                    // Malformed JSON throws a JsonException, which the empty catch swallows. JSON
                    // null yields a null list. In both cases parsing falls through to the
                    // plain-text path below.
                    List<List<string>> structuredMatrix = JsonConvert.DeserializeObject<List<List<string>>>(structuredText);
                    if (structuredMatrix != null)
                    {
                        sourceRowCount = structuredMatrix.Count;
                        // Source dimensions come from the whole deserialized list, using the
                        // widest row. Null rows count as zero width. Example:
                        // [["a","b"],null,["c"]] gives 3 rows and 2 columns.
                        sourceColumnCount = structuredMatrix.Count == 0
                            ? 0
                            : structuredMatrix.Max(structuredRow => structuredRow?.Count ?? 0);
                        foreach (List<string> sourceRow in structuredMatrix.Take(maxRows))
                        {
                            // A null row becomes an empty row, so later rows keep their positions.
                            List<string> limitedRow = (sourceRow ?? new List<string>()).Take(maxColumns).ToList();
                            parsedCellCount += limitedRow.Count;
                            // The cap is checked after each row's cells are added. Once it is
                            // exceeded, the partly built matrix is discarded.
                            if (parsedCellCount > RectangularSelectionMaxBulkCellCount)
                            {
                                exceededLimit = true;
                                matrix.Clear();
                                return matrix;
                            }

                            matrix.Add(limitedRow);
                        }
                        return matrix;
                    }
                }
                catch (JsonException)
                {
                }
            }

            // A null text returns empty with no flag, while an oversized text sets the flag.
            // Neither case is parsed.
            if (clipboardText == null || clipboardText.Length > RectangularSelectionMaxClipboardTextLength)
            {
                exceededLimit = clipboardText != null;
                return matrix;
            }

            // An empty clipboard string gives a 1×1 matrix holding an empty string, not an empty
            // matrix.
            if (clipboardText.Length == 0)
            {
                sourceRowCount = sourceColumnCount = 1;
                matrix.Add(new List<string> { string.Empty });
                return matrix;
            }

            // Initial capacity is capped at 64 so a large maxColumns does not preallocate a huge
            // list for every row.
            var row = new List<string>(Math.Min(maxColumns, 64));
            int rowColumns = 0;
            var field = new StringBuilder();
            // Marks whether the current field has started. A quote opens quoted mode only as the
            // field's first character; later quotes are literal, so a"b stays a"b.
            bool fieldHasContent = false;
            // Quoted fields are exempt from the NULL-to-null conversion in AddClipboardField, so
            // "NULL" in quotes stays text.
            bool fieldWasQuoted = false;
            bool inQuotes = false;

            for (int index = 0; index < clipboardText.Length; index++)
            {
                char value = clipboardText[index];
                if (inQuotes)
                {
                    // Inside quotes a doubled quote emits one quote and a single quote closes
                    // quoting. Tabs and line breaks are kept as content. Example: "a""b" gives
                    // a"b. Characters after the closing quote join the same field, so "ab"c gives
                    // abc.
                    if (value == '"')
                    {
                        if (index + 1 < clipboardText.Length && clipboardText[index + 1] == '"')
                        {
                            field.Append('"');
                            index++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(value);
                    }
                    continue;
                }

                if (!fieldHasContent && value == '"')
                {
                    fieldHasContent = true;
                    fieldWasQuoted = true;
                    inQuotes = true;
                }
                else if (value == '\t')
                {
                    // A tab ends the current field. AddClipboardField still counts fields beyond
                    // maxColumns so the reported source width stays accurate.
                    AddClipboardField(row, field, fieldWasQuoted, maxColumns, ref rowColumns);
                    fieldHasContent = false;
                    fieldWasQuoted = false;
                }
                else if (value == '\r' || value == '\n')
                {
                    AddClipboardField(row, field, fieldWasQuoted, maxColumns, ref rowColumns);
                    sourceRowCount++;
                    sourceColumnCount = Math.Max(sourceColumnCount, rowColumns);
                    if (sourceRowCount <= maxRows && !TryAddClipboardRow(matrix, row, ref parsedCellCount))
                    {
                        exceededLimit = true;
                        matrix.Clear();
                        return matrix;
                    }

                    row = new List<string>(Math.Min(maxColumns, 64));
                    rowColumns = 0;
                    fieldHasContent = false;
                    fieldWasQuoted = false;

                    // A CR immediately followed by LF is consumed as one line break, while a lone
                    // CR or lone LF also ends a row.
                    if (value == '\r' && index + 1 < clipboardText.Length && clipboardText[index + 1] == '\n')
                    {
                        index++;
                    }
                }
                else
                {
                    field.Append(value);
                    fieldHasContent = true;
                }
            }

            // Flushes a final row that has no trailing line break. After a trailing newline every
            // flag is reset, so "a\tb\r\n" yields one row, not a second empty one.
            if (fieldHasContent || fieldWasQuoted || rowColumns > 0 || row.Count > 0)
            {
                // Appends the final field and then stores the row under the same row and cell
                // limits used for rows that ended with a line break.
                AddClipboardField(row, field, fieldWasQuoted, maxColumns, ref rowColumns);
                sourceRowCount++;
                sourceColumnCount = Math.Max(sourceColumnCount, rowColumns);
                if (sourceRowCount <= maxRows && !TryAddClipboardRow(matrix, row, ref parsedCellCount))
                {
                    exceededLimit = true;
                    matrix.Clear();
                }
            }

            return matrix;
        }

        /// <summary>
        /// Counts the field toward the row's source width even when the row is already full. Only
        /// fields within maxColumns are stored. The builder is always cleared, so text from
        /// overflow columns is dropped. Unquoted NULL in any case becomes null.
        /// </summary>
        private static void AddClipboardField(List<string> row, StringBuilder field, bool wasQuoted, int maxColumns, ref int sourceColumnCount)
        {
            sourceColumnCount++;
            if (row.Count < maxColumns)
            {
                string value = field.ToString();
                row.Add(!wasQuoted && value.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : value);
            }
            field.Clear();
        }

        /// <summary>
        /// Adds the row's cells to the running total before checking the cap. A rejected row is
        /// therefore counted but not stored, and the caller clears the matrix.
        /// </summary>
        private static bool TryAddClipboardRow(List<List<string>> matrix, List<string> row, ref long parsedCellCount)
        {
            parsedCellCount += row.Count;
            if (parsedCellCount > RectangularSelectionMaxBulkCellCount)
            {
                return false;
            }

            matrix.Add(row);
            return true;
        }

        /// <summary>
        /// Holds one append request: the target columns and rows, a callback invoked with the rows
        /// and two integers, and a TaskCompletionSource&lt;bool&gt; for signalling the result.
        /// </summary>
        private sealed class PendingAppend
        {
            internal PendingAppend(
                List<ColumnInterface> columns,
                List<RowInterface> rows,
                Action<List<RowInterface>, int, int> beforeCommit,
                TaskCompletionSource<bool> completion
            )
            {
                Columns = columns;
                Rows = rows;
                BeforeCommit = beforeCommit;
                Completion = completion;
            }

            internal List<ColumnInterface> Columns { get; }
            internal List<RowInterface> Rows { get; }
            internal Action<List<RowInterface>, int, int> BeforeCommit { get; }
            internal TaskCompletionSource<bool> Completion { get; }
        }

        /// <summary>
        /// Immutable snapshot of selection state at one moment. It stores the selection object,
        /// rectangle bounds, active cell and direction flags, two long positions, a generation
        /// number, and the row and column counts at capture time.
        /// </summary>
        internal sealed class JumpOrigin
        {
            internal JumpOrigin(
                TableContentV4Selection selection,
                bool hasRectangle,
                int top,
                int bottom,
                int left,
                int right,
                int activeRow,
                int activeColumn,
                bool rowReversed,
                bool columnReversed,
                bool ownsRowRange,
                long vertical,
                long horizontal,
                long generation,
                int rowCount,
                int columnCount
            )
            {
                Selection = selection;
                HasRectangle = hasRectangle;
                Top = top;
                Bottom = bottom;
                Left = left;
                Right = right;
                ActiveRow = activeRow;
                ActiveColumn = activeColumn;
                RowReversed = rowReversed;
                ColumnReversed = columnReversed;
                OwnsRowRange = ownsRowRange;
                Vertical = vertical;
                Horizontal = horizontal;
                Generation = generation;
                RowCount = rowCount;
                ColumnCount = columnCount;
            }

            internal TableContentV4Selection Selection { get; }
            internal bool HasRectangle { get; }
            internal int Top { get; }
            internal int Bottom { get; }
            internal int Left { get; }
            internal int Right { get; }
            internal int ActiveRow { get; }
            internal int ActiveColumn { get; }
            internal bool RowReversed { get; }
            internal bool ColumnReversed { get; }
            internal bool OwnsRowRange { get; }
            internal long Vertical { get; }
            internal long Horizontal { get; }
            internal long Generation { get; }
            internal int RowCount { get; }
            internal int ColumnCount { get; }
        }

        /// <summary>
        /// Switches the mouse to the wait cursor while it is alive and restores whatever override
        /// was there before on Dispose. Nested scopes restore correctly only when disposed in
        /// reverse order, for example through using blocks.
        /// </summary>
        private sealed class WaitCursorScope : IDisposable
        {
            private readonly Cursor Previous;

            internal WaitCursorScope()
            {
                Previous = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
            }

            public void Dispose()
            {
                Mouse.OverrideCursor = Previous;
            }
        }

        /// <summary>
        /// Pairs a row and column with a preview string. IsNull relies on the preview being null,
        /// not on the raw value.
        /// </summary>
        private sealed class QuickFilterCellContext
        {
            internal QuickFilterCellContext(RowInterface row, ColumnInterface column, string preview)
            {
                Row = row;
                Column = column;
                Preview = preview;
            }

            internal RowInterface Row { get; }
            internal ColumnInterface Column { get; }
            internal string Preview { get; }
            internal bool IsNull => Preview == null;
            internal string ResolveValue()
            {
                // Reads the column's last raw value, trims NUL characters from both ends only, and
                // returns an empty string for null. Because of that, IsNull is the only way to
                // tell a null cell from an empty one.
                return Row.LastRaw(Column.Index)?.Trim('\0') ?? string.Empty;
            }
        }

        private enum BrowsingKeyRoute
        {
            Application,
            GridAction,
            GridText
        }

        private enum KeyboardOwnership
        {
            Inactive,
            Browsing,
            Editing
        }

        private readonly struct SelectedCellValueTarget
        {
            internal SelectedCellValueTarget(RowInterface row, ColumnInterface column, SQLItem table, RowType type)
            {
                Row = row;
                Column = column;
                Table = table;
                Type = type;
            }

            internal RowInterface Row { get; }
            internal ColumnInterface Column { get; }
            internal SQLItem Table { get; }
            internal RowType Type { get; }
        }

        private readonly struct SelectedCellEditValue
        {
            internal SelectedCellEditValue(bool isConstant, string value)
            {
                IsConstant = isConstant;
                Value = value;
            }

            internal bool IsConstant { get; }
            internal string Value { get; }
        }

        private readonly struct EditorHistoryEntry
        {
            internal EditorHistoryEntry(string text, int selectionStart, int selectionEnd)
            {
                Text = text;
                SelectionStart = selectionStart;
                SelectionEnd = selectionEnd;
            }

            internal string Text { get; }
            internal int SelectionStart { get; }
            internal int SelectionEnd { get; }
        }

        private enum SelectedCellCopyFormat
        {
            PlainText,
            Json,
            Markdown,
            Tsv,
            TsvWithHeader,
            Csv,
            CsvWithHeader,
            InsertStatement
        }

        private readonly struct TextSortEntry
        {
            internal TextSortEntry(RowInterface row, string value)
            {
                Row = row;
                Value = value;
            }

            internal RowInterface Row { get; }
            internal string Value { get; }
        }

        /// <summary>
        /// Orders rows by text with null values first when ascending and last when descending.
        /// string.CompareTo uses current-culture comparison. Descending swaps the operands instead
        /// of negating the result.
        /// </summary>
        private sealed class TextSortEntryComparer : IComparer<TextSortEntry>
        {
            internal static readonly TextSortEntryComparer Ascending = new TextSortEntryComparer(true);
            internal static readonly TextSortEntryComparer Descending = new TextSortEntryComparer(false);

            private readonly bool IsAscending;

            private TextSortEntryComparer(bool ascending)
            {
                IsAscending = ascending;
            }

            public int Compare(TextSortEntry left, TextSortEntry right)
            {
                // Covers both the two-nulls case and the same-instance case, returning equality
                // without any string comparison.
                if (ReferenceEquals(left.Value, right.Value))
                {
                    return 0;
                }

                if (left.Value == null)
                {
                    return IsAscending ? -1 : 1;
                }

                if (right.Value == null)
                {
                    return IsAscending ? 1 : -1;
                }

                return IsAscending ? left.Value.CompareTo(right.Value) : right.Value.CompareTo(left.Value);
            }
        }

        /// <summary>
        /// The single-argument constructor marks a row that has no numeric value; HasValue is false
        /// and Value is left at its default.
        /// </summary>
        private readonly struct NumericSortEntry
        {
            internal NumericSortEntry(RowInterface row)
            {
                Row = row;
                HasValue = false;
                Value = default(BigDecimal);
            }

            internal NumericSortEntry(RowInterface row, BigDecimal value)
            {
                Row = row;
                HasValue = true;
                Value = value;
            }

            internal RowInterface Row { get; }
            internal bool HasValue { get; }
            internal BigDecimal Value { get; }
        }

        private sealed class NumericSortEntryComparer : IComparer<NumericSortEntry>
        {
            internal static readonly NumericSortEntryComparer Ascending = new NumericSortEntryComparer(true);
            internal static readonly NumericSortEntryComparer Descending = new NumericSortEntryComparer(false);

            private readonly bool IsAscending;

            private NumericSortEntryComparer(bool ascending)
            {
                IsAscending = ascending;
            }

            /// <summary>
            /// Two entries without values count as equal. Otherwise the keys match only when both
            /// have values and BigDecimal.CompareTo returns 0.
            /// </summary>
            internal static bool KeysEqual(NumericSortEntry left, NumericSortEntry right)
            {
                return left.HasValue == right.HasValue && (!left.HasValue || left.Value.CompareTo(right.Value) == 0);
            }

            /// <summary>
            /// Mirrors the text comparer: missing values sort before all numbers when ascending and
            /// after them when descending.
            /// </summary>
            public int Compare(NumericSortEntry left, NumericSortEntry right)
            {
                if (!left.HasValue)
                {
                    if (!right.HasValue)
                    {
                        return 0;
                    }
                    return IsAscending ? -1 : 1;
                }
                if (!right.HasValue)
                {
                    return IsAscending ? 1 : -1;
                }
                return IsAscending ? left.Value.CompareTo(right.Value) : right.Value.CompareTo(left.Value);
            }
        }

        private readonly struct PastedColumnTarget
        {
            internal PastedColumnTarget(ColumnInterface column, SQLItem table, RowType type)
            {
                Column = column;
                Table = table;
                Type = type;
            }

            internal ColumnInterface Column { get; }
            internal SQLItem Table { get; }
            internal RowType Type { get; }
        }

        /// <summary>
        /// When StructureDisplayRank is set, ApplyPastedCellTarget applies the rank to the row and
        /// ignores Value.
        /// </summary>
        private readonly struct PastedCellTarget
        {
            internal PastedCellTarget(RowInterface row, ColumnInterface column, SQLItem table, RowType type, string value, int? structureDisplayRank)
            {
                Row = row;
                Column = column;
                Table = table;
                Type = type;
                Value = value;
                StructureDisplayRank = structureDisplayRank;
            }

            internal RowInterface Row { get; }
            internal ColumnInterface Column { get; }
            internal SQLItem Table { get; }
            internal RowType Type { get; }
            internal string Value { get; }
            internal int? StructureDisplayRank { get; }
        }
    }

    /// <summary>
    /// Immutable set of grid colours passed in through the constructor. LinkText, IconCellText and
    /// CellSelectionBackground are nullable, unlike every other entry.
    /// </summary>
    internal sealed class TableContentV4Palette
    {
        internal TableContentV4Palette(
            System.Drawing.Color background,
            System.Drawing.Color row,
            System.Drawing.Color alternateRow,
            System.Drawing.Color header,
            System.Drawing.Color columnHeader,
            System.Drawing.Color headerHover,
            System.Drawing.Color grid,
            System.Drawing.Color rowHeaderGrid,
            System.Drawing.Color text,
            System.Drawing.Color headerText,
            System.Drawing.Color placeholderText,
            System.Drawing.Color icon,
            System.Drawing.Color accessory,
            System.Drawing.Color selectedAccessory,
            System.Drawing.Color rowHandles,
            System.Drawing.Color selection,
            System.Drawing.Color selectionText,
            System.Drawing.Color scrollBarBackground,
            System.Drawing.Color scrollBarForeground,
            System.Drawing.Color scrollBarHover,
            System.Drawing.Color scrollBarDisabled,
            System.Drawing.Color overlayScrollBarThumb,
            System.Drawing.Color overlayScrollBarTrack,
            System.Drawing.Color currentCell,
            System.Drawing.Color added,
            System.Drawing.Color deleted,
            System.Drawing.Color modified,
            System.Drawing.Color boolean,
            System.Drawing.Color dateTime,
            System.Drawing.Color number,
            System.Drawing.Color textType,
            System.Drawing.Color other,
            System.Drawing.Color rowNumbers,
            System.Drawing.Color inactiveSelectionText,
            System.Drawing.Color? linkText,
            System.Drawing.Color? iconCellText,
            System.Drawing.Color? cellSelectionBackground)
        {
            Background = background;
            Row = row;
            AlternateRow = alternateRow;
            Header = header;
            ColumnHeader = columnHeader;
            HeaderHover = headerHover;
            Grid = grid;
            RowHeaderGrid = rowHeaderGrid;
            Text = text;
            HeaderText = headerText;
            PlaceholderText = placeholderText;
            Icon = icon;
            Accessory = accessory;
            SelectedAccessory = selectedAccessory;
            RowHandles = rowHandles;
            Selection = selection;
            SelectionText = selectionText;
            ScrollBarBackground = scrollBarBackground;
            ScrollBarForeground = scrollBarForeground;
            ScrollBarHover = scrollBarHover;
            ScrollBarDisabled = scrollBarDisabled;
            OverlayScrollBarThumb = overlayScrollBarThumb;
            OverlayScrollBarTrack = overlayScrollBarTrack;
            CurrentCell = currentCell;
            Added = added;
            Deleted = deleted;
            Modified = modified;
            Boolean = boolean;
            DateTime = dateTime;
            Number = number;
            String = textType;
            Other = other;
            RowNumbers = rowNumbers;
            InactiveSelectionText = inactiveSelectionText;
            LinkText = linkText;
            IconCellText = iconCellText;
            CellSelectionBackground = cellSelectionBackground;
        }

        internal System.Drawing.Color Background { get; }
        internal System.Drawing.Color Row { get; }
        internal System.Drawing.Color AlternateRow { get; }
        internal System.Drawing.Color Header { get; }
        internal System.Drawing.Color ColumnHeader { get; }
        internal System.Drawing.Color HeaderHover { get; }
        internal System.Drawing.Color Grid { get; }
        internal System.Drawing.Color RowHeaderGrid { get; }
        internal System.Drawing.Color Text { get; }
        internal System.Drawing.Color HeaderText { get; }
        internal System.Drawing.Color PlaceholderText { get; }
        internal System.Drawing.Color Icon { get; }
        internal System.Drawing.Color Accessory { get; }
        internal System.Drawing.Color SelectedAccessory { get; }
        internal System.Drawing.Color RowHandles { get; }
        internal System.Drawing.Color Selection { get; }
        internal System.Drawing.Color SelectionText { get; }
        internal System.Drawing.Color ScrollBarBackground { get; }
        internal System.Drawing.Color ScrollBarForeground { get; }
        internal System.Drawing.Color ScrollBarHover { get; }
        internal System.Drawing.Color ScrollBarDisabled { get; }
        internal System.Drawing.Color OverlayScrollBarThumb { get; }
        internal System.Drawing.Color OverlayScrollBarTrack { get; }
        internal System.Drawing.Color CurrentCell { get; }
        internal System.Drawing.Color Added { get; }
        internal System.Drawing.Color Deleted { get; }
        internal System.Drawing.Color Modified { get; }
        internal System.Drawing.Color Boolean { get; }
        internal System.Drawing.Color DateTime { get; }
        internal System.Drawing.Color Number { get; }
        internal System.Drawing.Color String { get; }
        internal System.Drawing.Color Other { get; }
        internal System.Drawing.Color RowNumbers { get; }
        internal System.Drawing.Color InactiveSelectionText { get; }
        internal System.Drawing.Color? LinkText { get; }
        internal System.Drawing.Color? IconCellText { get; }
        internal System.Drawing.Color? CellSelectionBackground { get; }

        /// <summary>
        /// The order of the checks sets precedence: bool, then numeric, then bytea, then date/time,
        /// then string. Bytea shares the String colour. Example: a value flagged both numeric and
        /// moment gets Number.
        /// </summary>
        internal System.Drawing.Color ValueText(bool isBool, bool isNumeric, bool isMoment, bool isString, bool isBytea)
        {
            if (isBool) return Boolean;
            if (isNumeric) return Number;
            if (isBytea) return String;
            if (isMoment) return DateTime;
            if (isString) return String;
            return Other;
        }
    }

    /// <summary>
    /// Maps a 1-based row number to the offset of its page and asks for that page to load. The
    /// request is kept until DidFinishLoad, which passes the row's index within the loaded page to
    /// the completion.
    /// </summary>
    internal sealed class GridJumpTablePages : IGridJumpTablePages
    {
        private readonly TableContentV4 grid;
        private readonly TableDataController controller;
        private readonly Func<GridJumpPaging> paging;
        private readonly Func<int, bool> loadOffset;
        private readonly Func<int> currentOffset;
        /// <summary>
        /// Single slot for the jump awaiting a load. A newer successful LoadJumpPage overwrites it,
        /// and the earlier completion is never called.
        /// </summary>
        private (int Offset, int RowNumber, Action<int> Completion)? pending;

        internal GridJumpTablePages(
            TableContentV4 grid,
            TableDataController controller,
            Func<GridJumpPaging> paging,
            Func<int, bool> loadOffset,
            Func<int> currentOffset)
        {
            this.grid = grid;
            this.controller = controller;
            this.paging = paging;
            this.loadOffset = loadOffset;
            this.currentOffset = currentOffset;
        }

        public GridJumpPaging JumpPaging => paging();

        public void LoadJumpPage(int number, Action<int> completion)
        {
            // Row numbers below 1, or paging that returns null, end the call with no request
            // stored and no completion.
            if (number < 1 || paging() is not GridJumpPaging value)
            {
                return;
            }

            // Rounds down to the start of the page containing the row. Example: Limit 100 and
            // number 250 give (249 / 100) * 100 = 200.
            int offset = (number - 1) / value.Limit * value.Limit;
            // When the load cannot start, nothing is stored and any earlier pending request stays
            // in place.
            if (!loadOffset(offset))
            {
                return;
            }
            pending = (offset, number, completion);
        }

        internal void DidFinishLoad(bool succeeded)
        {
            // Returns when no jump is pending, so loads that were not started by LoadJumpPage are
            // ignored.
            if (pending is not (int offset, int rowNumber, Action<int> completion))
            {
                return;
            }
            // The request is cleared before the checks, so a failed or mismatched load drops it
            // for good.
            pending = null;
            // A load that finished on a different offset than requested, for example because
            // another page loaded in between, does not complete the jump.
            if (!succeeded || currentOffset() != offset)
            {
                return;
            }

            // Converts to a 0-based index within the page. Example: number 250 with offset 200
            // gives 49; if the page holds only 30 rows, 49 is out of range and a beep plays
            // instead.
            int local = rowNumber - 1 - offset;
            if (local < 0 || local >= grid.ResRows.Count)
            {
                SystemSounds.Beep.Play();
                return;
            }
            completion(local);
        }

        /// <summary>
        /// Asks the controller to show the column by name, then finds it in ResColumns either by
        /// reference or by matching Index and Name. Returns its position, or null when it is not
        /// among the shown columns.
        /// </summary>
        public int? ShowHiddenJumpColumn(ColumnInterface column)
        {
            controller.ShowColumn(column.Name);
            int index = grid.ResColumns.FindIndex(shown => ReferenceEquals(shown, column) || (shown.Index == column.Index && shown.Name == column.Name));
            return index < 0 ? null : index;
        }
    }

    /// <summary>
    /// Result of a replace. A null Error means no failure, and Changed is the number of cells
    /// altered. Failed always reports 0 changes, and NothingToReplace is 0 changes with no error,
    /// the same values as default(GridJumpReplaceOutcome).
    /// </summary>
    internal readonly struct GridJumpReplaceOutcome
    {
        private GridJumpReplaceOutcome(int changed, string error)
        {
            Changed = changed;
            Error = error;
        }

        internal int Changed { get; }
        internal string Error { get; }
        internal static GridJumpReplaceOutcome ChangedCells(int count) => new GridJumpReplaceOutcome(count, null);
        internal static GridJumpReplaceOutcome Failed(string error) => new GridJumpReplaceOutcome(0, error);
        internal static readonly GridJumpReplaceOutcome NothingToReplace = new GridJumpReplaceOutcome(0, null);
    }
}
