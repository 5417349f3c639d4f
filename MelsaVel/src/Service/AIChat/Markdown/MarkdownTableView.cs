/*
 * Renders a markdown table token in the chat view as a bordered, horizontally scrollable grid with
 * browser-like row selection and copy commands. The constructor splits the token into a header and
 * body rows with Split. The nested RowsPanel measures one fixed width per column over every line,
 * then creates cells only for lines inside the window given by SetRowWindow, building them through
 * MakeRow and Cell. Mouse clicks, arrow keys and context menus change selectedRows and
 * selectionAnchor, and ShowSelection repaints only the cells that exist. Copy commands read parsed
 * cell contents or the raw source lines from the owner's model text, and isShowingMenu keeps an
 * open menu from clearing the selection when focus moves to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.AIChat.Markdown;

internal sealed partial class MarkdownTableView : Border
{
    /// <summary>
    /// Floor for every measured column width in RowsPanel.MeasureOverride, so an empty or narrow
    /// column still gets 72 device-independent units.
    /// </summary>
    internal const double MinimumColumnWidth = 72;

    private readonly MarkdownChatView owner;
    private readonly MDToken token;
    /// <summary>
    /// The header line's cells, or empty when Split finds no separator line; a non-zero Count
    /// shifts display line numbers by one throughout.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<MDTableCell> header;
    /// <summary>
    /// Body rows only; a row may hold fewer cells than columnCount.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<MDTableCell>> rows;
    /// <summary>
    /// Index, among the token's source lines, of the first body row: 2 with a header (header plus
    /// separator), 0 without. RowsMarkdown adds it to a body row to find its raw line.
    /// </summary>
    private readonly int firstBodyLine;
    private readonly int columnCount;
    private readonly RowsPanel rowsPanel;
    /// <summary>
    /// Body-row indexes, with the header excluded. The set is sorted so Min and Max give the
    /// selection's ends for arrow-key moves.
    /// </summary>
    private readonly System.Collections.Generic.SortedSet<int> selectedRows = new();
    /// <summary>
    /// The body row that a shift-click extends from; null until the first click or key selection.
    /// </summary>
    private int? selectionAnchor;
    /// <summary>
    /// True from the moment NewMenu builds a menu until that menu closes, so the focus-loss handler
    /// leaves the selection alone meanwhile.
    /// </summary>
    private bool isShowingMenu;

    public MarkdownTableView(MDToken token, MarkdownChatView owner)
    {
        this.token = token;
        this.owner = owner;
        CornerRadius = new CornerRadius(5);
        BorderThickness = new Thickness(1);
        Margin = new Thickness(0, 4, 0, 4);
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        // The table itself takes keyboard focus so that OnPreviewKeyDown sees Ctrl+C and the arrow
        // keys; the dashed focus rectangle is hidden.
        Focusable = true;
        FocusVisualStyle = null;
        // Requests that carry a rectangle, or that target another element such as
        // RowsPanel.BringLineIntoView's, pass through untouched.
        RequestBringIntoView += (_, e) =>
        {
            // A request for the whole table without a rectangle would scroll
            // the conversation to it; swallow it.
            if (ReferenceEquals(e.TargetObject, this) && e.TargetRect.IsEmpty)
                e.Handled = true;
        };
        // Take focus before the context menu opens.
        MouseRightButtonDown += (_, e) =>
        {
            // The press is marked handled so ancestors don't act on it.
            e.Handled = true;
            Focus();
        };
        Cursor = Cursors.Arrow;
        Background = Brushes.Transparent;
        BorderBrush = owner.Brush("ControlBorderColorBrush");

        (header, rows, firstBodyLine) = Split(token);
        // Widest line wins: a 3-cell header with body rows of 2 and 4 cells gives 4 columns; no
        // header and no rows gives 0.
        columnCount = System.Math.Max(
            header.Count,
            rows.Count == 0 ? 0 : rows.Max(row => row.Count)
        );
        // Built only after header, rows and columnCount are set, because the panel's constructor
        // and measure pass read them.
        rowsPanel = new RowsPanel(this);

        // The horizontal bar is hidden but the offset can still move; vertical scrolling is
        // disabled, so the panel is laid out at its full height and the surrounding conversation
        // scrolls vertically.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = rowsPanel,
        };
        TiltWheelHorizontalScroller.SetEnableTiltWheelScroll(scroll, true);      // tilt wheel scrolls columns
        // Shift + wheel is the explicit horizontal scroll.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            // Without Shift, or with no delta, the wheel event is left for normal vertical
            // handling.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || e.Delta == 0)
                return;
            // A positive delta (wheel up) moves the offset left, toward the first column; for
            // example, 120 from offset 300 gives 180.
            scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        // Clip the content to the rounded border.
        scroll.SizeChanged += (_, _) =>
            scroll.Clip = new RectangleGeometry(
                new Rect(0, 0, scroll.ActualWidth, scroll.ActualHeight),
                4,
                4
            );
        // The scroll viewer is the border's only child; the clip set above keeps its corners
        // inside the 5-unit rounded border.
        Child = scroll;

        // A placeholder; ContextMenuOpening swaps in the menu built for the clicked cell.
        ContextMenu = new ContextMenu();
        ContextMenuOpening += (_, e) =>
        {
            // A null menu means the click was not on a cell, or was on blank header space or past
            // the last body row, so opening is cancelled by marking the event handled.
            var menu = MenuAt(e.OriginalSource as DependencyObject);
            if (menu != null)
                ContextMenu = menu;
            else
                e.Handled = true;
        };
        IsKeyboardFocusWithinChanged += (_, e) =>
        {
            // Losing the keyboard drops the selection (browser-like), unless
            // a context menu owned by the table is open.
            if (e.NewValue is false && !isShowingMenu)
                ClearSelection();
        };
    }

    /// <summary>
    /// Returns the header cells, the body rows and the source index of the first body row, both for
    /// the constructor and for the static EstimateHeight.
    /// </summary>
    private static (
        System.Collections.Generic.IReadOnlyList<MDTableCell> Header,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<MDTableCell>> Rows,
        int FirstBodyLine
    ) Split(MDToken token)
    {
        // Each entry of the token's Table is one line's list of cells.
        var table = token.Table;
        // The second line is a header separator only if every cell holds a
        // dash or a colon; otherwise there is no header and every line is body.
        if (
            table.Count >= 2
            && table[1].All(cell => cell.Content.IndexOf('-') >= 0 || cell.Content.IndexOf(':') >= 0)
        )
            return (table[0], table.Skip(2).ToArray(), 2);
        return (System.Array.Empty<MDTableCell>(), table, 0);
    }

    /// <summary>A structural estimate of the table's height from its line
    /// count, used before any row has been measured.</summary>
    internal static double EstimateHeight(MDToken token, MarkdownChatView owner)
    {
        // Only the line count matters here; cell contents are not measured.
        var (header, rows, _) = Split(token);
        var lineCount = (header.Count > 0 ? 1 : 0) + rows.Count;
        // Example with a header, 4 body rows and a 25-unit row estimate: 5 lines give 10 + 125 - 1
        // = 134. With no lines, the subtraction is 0 and the result is 10.
        return 10 + lineCount * EstimatedRowHeight(owner) - System.Math.Min(1, lineCount);
    }

    /// <summary>
    /// Line spacing at the cells' font size (one below the base size, at least 1), rounded up, plus
    /// 8 for the label's top and bottom margins of 4 and 1 for the cell's top border. Example:
    /// spacing 1.33 at size 12 gives 15.96, so 16 + 9 = 25.
    /// </summary>
    private static double EstimatedRowHeight(MarkdownChatView owner) =>
        System.Math.Ceiling(
            owner.BaseFontFamily.LineSpacing * System.Math.Max(1, owner.BaseFontSize - 1)
        ) + 8 + 1;

    /// <summary>Realize the rows whose band overlaps the window (in table
    /// coordinates).</summary>
    internal void SetRowWindow(double top, double bottom) =>
        rowsPanel.SetWindow(top, bottom);

    /// <summary>The origin of the rows surface inside the table.</summary>
    internal Point RowsOrigin =>
        rowsPanel.TranslatePoint(new Point(0, 0), this);

    /// <summary>A row's cells, one bordered cell per column; a short row is
    /// padded with empty cells.</summary>
    private System.Windows.Controls.Border[] MakeRow(int line)
    {
        var isHeader = header.Count > 0 && line == 0;
        var row = isHeader
            ? header
            : rows[line - (header.Count > 0 ? 1 : 0)];
        // Columns beyond a short row's cells get empty content, so every realized line has exactly
        // columnCount cells for ArrangeOverride to place.
        return Enumerable
            .Range(0, columnCount)
            .Select(column => Cell(
                column < row.Count ? row[column].Content : "",
                line,
                column,
                isHeader
            ))
            .ToArray();
    }

    /// <summary>A cell's text width at the owner's chat text size, styled as
    /// it renders.</summary>
    private double TextWidth(string text, bool isHeader, double pixelsPerDip)
    {
        // The segments' Text values joined give the visible string without markdown markers, which
        // is what the label shows.
        var parts = Segments(text).ToList();
        var plain = string.Concat(parts.Select(segment => segment.Text));
        // An empty cell adds no text width; its column is still widened by padding and
        // MinimumColumnWidth in MeasureOverride.
        if (plain.Length == 0) return 0;
        // Same size as the label's FontSize in Cell, so the measured width matches the rendering.
        var size = System.Math.Max(1, owner.BaseFontSize - 1);
        // The base weight mirrors Cell: SemiBold for the header, Normal for the body.
        var formatted = new FormattedText(
            plain,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                owner.BaseFontFamily,
                FontStyles.Normal,
                isHeader ? FontWeights.SemiBold : FontWeights.Normal,
                FontStretches.Normal
            ),
            size,
            (Brush)Brushes.Black,
            pixelsPerDip
        );
        // A bold run is wider than its plain text, so the column must be
        // measured from the styled text, not the raw one.
        var position = 0;
        // Position walks character offsets in the plain text. Each segment covers raw.Length
        // characters starting there, which lines up because plain is the same segments
        // concatenated in the same order.
        foreach (var (raw, bold, italic, mono) in parts)
        {
            if (raw.Length == 0) continue;
            // Bold overrides the header's SemiBold for that range, as the Run's FontWeight does in
            // AddInlines.
            if (bold) formatted.SetFontWeight(FontWeights.Bold, position, raw.Length);
            if (italic) formatted.SetFontStyle(FontStyles.Italic, position, raw.Length);
            // Code spans render in the mono family, so they are measured in it too.
            if (mono) formatted.SetFontFamily(owner.MonoFontFamily, position, raw.Length);
            position += raw.Length;
        }
        // Trailing spaces are counted, so a cell ending in whitespace still fits its column.
        return formatted.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Only the flags that change glyph widths are kept; strike-through and links only add
    /// decorations or colour.
    /// </summary>
    private static IEnumerable<(string Text, bool Bold, bool Italic, bool Mono)> Segments(
        string text
    ) =>
        InlineParts(text)
            .Select(part => (part.Text, part.Bold, part.Italic, part.Mono));

    /// <summary>
    /// One styled piece of a cell's text. Flags default to false, and a null Link means AddInlines
    /// adds a plain run.
    /// </summary>
    private readonly record struct InlinePart(
        string Text,
        bool Bold = false,
        bool Italic = false,
        bool Mono = false,
        bool Strike = false,
        string Link = null
    );

    /// <summary>
    /// Builds one cell for display line and column. The header and selection state decide its
    /// paint, and its Tag records where it sits for context menus.
    /// </summary>
    private Border Cell(string text, int line, int column, bool isHeader)
    {
        var owner = this.owner;
        // Wrapping lets a cell grow taller if the column width is smaller than its text; font
        // family, size and weight match TextWidth's measurement.
        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = owner.BaseFontFamily,
            FontSize = System.Math.Max(1, owner.BaseFontSize - 1),
            FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(6, 4, 6, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The text's inline markdown becomes runs and hyperlinks inside the label.
        AddInlines(label.Inlines, text, owner);
        var cell = new Border
        {
            Child = new Grid { Children = { label } },
            BorderThickness = new Thickness(
                column == 0 ? 0 : 1,
                line == 0 ? 0 : 1,
                0,
                0
            ),
            SnapsToDevicePixels = true,
        };
        cell.BorderBrush = owner.Brush("ControlBorderColorBrush");
        // -1 marks the header; body cells store their index into rows.
        var bodyRow = isHeader ? -1 : line - (header.Count > 0 ? 1 : 0);
        // Cells created after scrolling are painted with the current selection, so selection
        // survives rows being dropped and recreated.
        PaintCell(cell, label, isHeader, bodyRow, !isHeader && selectedRows.Contains(bodyRow));
        cell.MouseLeftButtonDown += (_, e) => CellMouseDown(e, bodyRow);
        // CellAt reads this tag to find which cell a context-menu click landed in.
        cell.Tag = new CellPosition(
            bodyRow: bodyRow,
            column: column,
            isHeader: isHeader
        );
        return cell;
    }

    /// <summary>The cell under a context-menu source, if any.</summary>
    private static CellPosition CellAt(DependencyObject source)
    {
        // Visuals are walked through the visual tree and content elements such as Run or Hyperlink
        // through the logical tree, since they have no visual parent. The first tagged Border
        // found is the cell; reaching the root returns null.
        for (var node = source; node != null;
            node = node is Visual
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node))
        {
            if (node is Border border && border.Tag is CellPosition position)
                return position;
        }
        return null;
    }

    /// <summary>Paint a cell as selected, striped or plain.</summary>
    private void PaintCell(Border cell, TextBlock label, bool isHeader, int bodyRow, bool selected)
    {
        // Selection wins over striping and sets both background and text colour.
        if (selected)
        {
            cell.Background = owner.Brush("DataGridRowSelectedBrush");
            label.Foreground = owner.Brush("DataGridRowSelectedForegroundBrush");
        }
        else
        {
            // The header and odd body rows (1, 3, 5…) get the stripe brush; even rows clear their
            // local background so the transparent table shows through.
            if (isHeader || bodyRow % 2 == 1)
                cell.Background = owner.Brush("WindowBackgroundBrush");
            else
                cell.ClearValue(Border.BackgroundProperty);
            label.Foreground = owner.Brush("CommonTextBrush");
        }
    }

    private static bool IsInline(MDToken token) =>
        token.Kind
            is MDTokenKind.Link
            or MDTokenKind.BoldItalic
            or MDTokenKind.Bold
            or MDTokenKind.Italic
            or MDTokenKind.StrikeThrough
            or MDTokenKind.CodeInline
            or MDTokenKind.Escape
            or MDTokenKind.Entity;

    internal static void AddInlines(
        System.Windows.Documents.InlineCollection target,
        string text,
        MarkdownChatView owner
    )
    {
        // Each part becomes one Run, styled by its flags; a part with a link is wrapped in a
        // Hyperlink instead of being added directly.
        foreach (var part in InlineParts(text))
        {
            var run = new Run(part.Text);
            if (part.Bold)
                run.FontWeight = FontWeights.Bold;
            if (part.Italic)
                run.FontStyle = FontStyles.Italic;
            if (part.Strike)
                run.TextDecorations = TextDecorations.Strikethrough;
            if (part.Mono)
            {
                run.FontFamily = owner.MonoFontFamily;
                // Code spans also get their own accent colour.
                run.Foreground = owner.Brush("LegacyWarningAccentBrush");
            }
            if (part.Link is not { } address)
            {
                target.Add(run);
                continue;
            }
            var link = new Hyperlink(run)
            {
                TextDecorations = TextDecorations.Underline,
                Cursor = Cursors.Hand,
                Foreground = owner.Brush("LegacyInputFocusAccentBrush"),
            };
            // The address is trimmed and must parse as an absolute URI and pass
            // MarkdownChatView.CanOpenLink; otherwise the click does nothing.
            link.Click += (_, _) =>
            {
                if (
                    System.Uri.TryCreate(
                        address.Trim(),
                        System.UriKind.Absolute,
                        out var uri
                    )
                    && MarkdownChatView.CanOpenLink(uri)
                )
                {
                    try
                    {
                        // Shell execute hands the URI to the system's default handler for its
                        // scheme.
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(
                                uri.AbsoluteUri
                            )
                            {
                                UseShellExecute = true,
                            }
                        );
                    }
                    catch (System.Exception error)
                        when (error
                                is System.ComponentModel.Win32Exception
                                    or System.InvalidOperationException
                                    or System.IO.IOException
                        )
                    {
                        // Only the three exception types caught here are logged and swallowed; any
                        // other propagates out of the click handler.
                        AppDelegate.Logger("Open link error: " + error.Message);
                    }
                }
            };
            target.Add(link);
        }
    }

    private static string InlineContent(MDToken token, string text)
    {
        if (token.Kind == MDTokenKind.Entity)
            return token.Params[0];
        if (token.ContentRange.Location >= 0
            && token.ContentRange.Max <= text.Length
            && token.ContentRange.Length > 0)
            return text.Substring(token.ContentRange.Location, token.ContentRange.Length);
        return text.Substring(token.Range.Location, token.Range.Length);
    }

    /// <summary>Row selection, as a browser's: plain click selects one, shift
    /// extends from the anchor, ctrl toggles.</summary>
    private void CellMouseDown(MouseButtonEventArgs e, int bodyRow)
    {
        // Focus goes to the table so that later key presses and focus loss apply to this
        // selection.
        e.Handled = true;
        Focus();
        if (bodyRow < 0) return;   // a header click just focuses
        var modifiers = Keyboard.Modifiers;
        // Shift with an anchor selects the inclusive span between anchor and click; the anchor
        // stays, so repeated shift-clicks re-span from it. Example: anchor 2, click 5 selects 2–5;
        // adding Ctrl keeps the earlier rows too. Shift with no anchor falls through to the other
        // branches.
        if ((modifiers & ModifierKeys.Shift) != 0
            && selectionAnchor is not null)
        {
            var (low, high) = selectionAnchor.Value > bodyRow
                ? (bodyRow, selectionAnchor.Value)
                : (selectionAnchor.Value, bodyRow);
            if ((modifiers & ModifierKeys.Control) == 0)
                selectedRows.Clear();
            for (var row = low; row <= high; row++)
                selectedRows.Add(row);
        }
        else if ((modifiers & ModifierKeys.Control) != 0)
        {
            // Ctrl toggles the clicked row and moves the anchor there even when the row was just
            // removed.
            if (!selectedRows.Remove(bodyRow))
                selectedRows.Add(bodyRow);
            selectionAnchor = bodyRow;
        }
        else
        {
            selectedRows.Clear();
            selectedRows.Add(bodyRow);
            selectionAnchor = bodyRow;
        }
        ShowSelection();
    }

    private void ClearSelection()
    {
        // An empty selection skips the repaint; the anchor is kept either way.
        if (selectedRows.Count == 0) return;
        selectedRows.Clear();
        ShowSelection();
    }

    /// <summary>
    /// An out-of-range row leaves the selection empty but still becomes the anchor.
    /// </summary>
    private void SelectRow(int bodyRow)
    {
        selectedRows.Clear();
        if (bodyRow >= 0 && bodyRow < rows.Count)
            selectedRows.Add(bodyRow);
        selectionAnchor = bodyRow;
        ShowSelection();
    }

    /// <summary>Repaint the realized cells in place.</summary>
    private void ShowSelection()
    {
        // Realized is keyed by display line, so the header line is skipped and the rest are
        // shifted back to body rows. Lines not realized are painted when Cell creates them.
        var bodyOffset = header.Count > 0 ? 1 : 0;
        foreach (var entry in rowsPanel.Realized)
        {
            if (entry.Key < bodyOffset) continue;
            var bodyRow = entry.Key - bodyOffset;
            var selected = selectedRows.Contains(bodyRow);
            // The label is found through the Grid-wrapped structure that Cell builds.
            foreach (var cell in entry.Value)
                if (cell.Child is Grid grid
                    && grid.Children is { Count: > 0 } children
                    && children[0] is TextBlock label)
                    PaintCell(
                        cell,
                        label,
                        isHeader: false,
                        bodyRow,
                        selected
                    );
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Only keys aimed at the table itself are handled, not keys aimed at an element inside it.
        if (!IsKeyboardFocused)
            return;
        // Exactly Ctrl, not Ctrl+Shift. With nothing selected, the key is still consumed but
        // nothing is copied.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
        {
            e.Handled = true;
            if (SelectedRowsMarkdown() is { } markdown)
                SystemService.TrySaveToClipboard(markdown);
        }
        else if (e.Key is Key.Up or Key.Down && rows.Count > 0)
        {
            e.Handled = true;
            // Down steps from the last selected row and Up from the first. With no selection, Down
            // starts at -1 and Up at rows.Count, so they land on the first and last rows. Example
            // with 5 rows and {1, 3}: Down gives 4, Up gives 0; at either end the clamp keeps the
            // same row.
            var current = e.Key == Key.Down
                ? (selectedRows.Count == 0 ? -1 : selectedRows.Max)
                : (selectedRows.Count == 0 ? rows.Count : selectedRows.Min);
            var next = System.Math.Max(0, System.Math.Min(
                rows.Count - 1,
                current + (e.Key == Key.Down ? 1 : -1)
            ));
            // Shift only adds the next row and leaves the anchor alone, so the selection grows in
            // both directions and never shrinks.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0
                && selectedRows.Count > 0)
            {
                selectedRows.Add(next);
                ShowSelection();
            }
            else
            {
                SelectRow(next);
            }
            // The body row is converted back to a display line before scrolling.
            rowsPanel.BringLineIntoView(
                next + (header.Count > 0 ? 1 : 0)
            );
        }
    }

    internal string SelectedRowsMarkdown() =>
        selectedRows.Count == 0 ? null : RowsMarkdown(selectedRows);

    /// <summary>The markdown source lines of the given body rows, joined with
    /// the text's own newline convention.</summary>
    private string RowsMarkdown(System.Collections.Generic.IEnumerable<int> bodyRows)
    {
        // The token's source span is clamped to the current text, so a range past its end gives a
        // shorter or empty string rather than an exception.
        var text = this.owner.Model.Text;
        var start = System.Math.Max(0, System.Math.Min(token.Range.Location, text.Length));
        var raw = text.Substring(
            start,
            System.Math.Max(0, System.Math.Min(token.Range.Max, text.Length) - start)
        );
        // The first CRLF found decides the join separator; lines are split after normalising to
        // LF.
        var newline = raw.Contains("\r\n") ? "\r\n" : "\n";
        var lines = raw.Replace("\r\n", "\n").Split('\n');
        return string.Join(
            newline,
            bodyRows
                .Select(row => row + firstBodyLine)
                .Where(line => line < lines.Length)
                .Select(line => lines[line])
        );
    }

    /// <summary>
    /// Rows or columns out of range, including the padded cells of a short row, give an empty
    /// string.
    /// </summary>
    private string BodyCellContent(int row, int column) =>
        row < 0 || row >= rows.Count || column < 0 || column >= rows[row].Count
            ? ""
            : rows[row][column].Content;

    /// <summary>The context menu for the cell under a source element, if
    /// any.</summary>
    internal ContextMenu MenuAt(DependencyObject source)
    {
        // Header cells and body cells get different menus; a click not on any cell gets no menu.
        var position = CellAt(source);
        if (position == null) return null;
        return position.IsHeader
            ? HeaderMenu(position.Column)
            : BodyMenu(position.BodyRow, position.Column);
    }

    /// <summary>Right-click outside the current row selection selects just the
    /// clicked row first, browser-style; inside it, the menu applies to the
    /// whole selection.</summary>
    private ContextMenu BodyMenu(int bodyRow, int column)
    {
        // Beyond the body rows there is no menu. A row outside the selection is focused and
        // selected first, so the menu then acts on that row alone and the selection clears when
        // focus later leaves.
        if (bodyRow < 0 || bodyRow >= rows.Count)
            return null;          // blank space past the last row
        if (!selectedRows.Contains(bodyRow))
        {
            Focus();
            SelectRow(bodyRow);
        }

        var menu = NewMenu();
        menu.Items.Add(MenuItem("Copy_cell_value", () =>
        {
            // Copies the clicked cell only, regardless of the row selection.
            SystemService.TrySaveToClipboard(BodyCellContent(bodyRow, column));
        }));
        // A snapshot taken when the menu is built, so the rows copied are those selected when it
        // opened.
        var copiedRows = selectedRows.ToList();
        menu.Items.Add(MenuItem("Copy_rows", () =>
        {
            SystemService.TrySaveToClipboard(RowsMarkdown(copiedRows));
        }));
        menu.Items.Add(MenuItem("Copy_all_column_values", () =>
        {
            SystemService.TrySaveToClipboard(ColumnValues(column));
        }));
        return menu;
    }

    private ContextMenu HeaderMenu(int column)
    {
        // Padded columns beyond the header's cells have no title, so they get no menu.
        if (column >= header.Count)
            return null;          // blank space past the last title
        // Captured now, so the copy uses the title as it was when the menu was built.
        var name = header[column].Content;
        var menu = NewMenu();
        menu.Items.Add(MenuItem("Copy_name", () =>
        {
            SystemService.TrySaveToClipboard(name);
        }));
        menu.Items.Add(MenuItem("Copy_all_column_values", () =>
        {
            SystemService.TrySaveToClipboard(ColumnValues(column));
        }));
        return menu;
    }

    /// <summary>One column's cell values, one per line, down every row.</summary>
    private string ColumnValues(int column) =>
        string.Join("\n", Enumerable.Range(0, rows.Count)
            .Select(row => BodyCellContent(row, column)));

    /// <summary>A context menu that keeps its table's selection while it is
    /// open: taking keyboard focus would otherwise clear it.</summary>
    private ContextMenu NewMenu()
    {
        // The flag is set as the menu is built, before it opens, so the focus change to the menu
        // finds it already true.
        var menu = new ContextMenu();
        isShowingMenu = true;
        menu.Closed += (_, _) =>
        {
            isShowingMenu = false;
            // If focus came back to the table, the selection stays; otherwise the check is
            // repeated after pending input, when focus has settled, and skipped if another menu
            // has opened meanwhile.
            if (!IsKeyboardFocusWithin)
                // Re-check at Input priority, once focus has settled.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    new Action(() =>
                    {
                        if (!IsKeyboardFocusWithin && !isShowingMenu)
                            ClearSelection();
                    })
                );
        };
        return menu;
    }

    private static MenuItem MenuItem(string key, Action action)
    {
        // The header text comes from the given key through SetLocalizedHeader.
        var item = new MenuItem().SetLocalizedHeader(key);
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>Lays out the table's lines with one fixed width per column,
    /// realizing only the lines inside the current window.</summary>
    private sealed class RowsPanel : Panel
    {
        private readonly MarkdownTableView table;
        /// <summary>
        /// The header counts as one line ahead of the body rows.
        /// </summary>
        private readonly int lineCount;
        /// <summary>
        /// NaN until a line is measured; a measured height is kept after its cells are dropped, so
        /// positions stay stable while scrolling.
        /// </summary>
        private readonly double[] heights;
        /// <summary>
        /// Display line to the cells currently added as children.
        /// </summary>
        private readonly Dictionary<int, Border[]> realized = new();
        /// <summary>
        /// An unbounded window until SetWindow is called, so every line is realized at first.
        /// </summary>
        private (double Top, double Bottom) window = (double.NegativeInfinity, double.PositiveInfinity);
        /// <summary>
        /// Computed once on the first measure pass from every line, realized or not, and never
        /// recomputed.
        /// </summary>
        private double[] widths;
        private double estimatedHeight;
        /// <summary>
        /// True once estimatedHeight has taken a measured height; it is not updated after that.
        /// </summary>
        private bool madeRowHeight;

        public RowsPanel(MarkdownTableView table)
        {
            this.table = table;
            lineCount = (table.header.Count > 0 ? 1 : 0) + table.rows.Count;
            // Every line starts unmeasured.
            heights = Enumerable.Repeat(double.NaN, lineCount).ToArray();
            // Lines are estimated until one has been measured.
            estimatedHeight = MarkdownTableView.EstimatedRowHeight(table.owner);
        }

        /// <summary>A line's measured height, or the estimate until it has
        /// been measured.</summary>
        private double LineHeight(int line) =>
            double.IsNaN(heights[line]) ? estimatedHeight : heights[line];

        /// <summary>
        /// Sums the heights of all lines above, mixing measured and estimated ones.
        /// </summary>
        private double LineTop(int line)
        {
            var top = 0.0;
            for (int measured = 0; measured < line; measured++)
                top += LineHeight(measured);
            return top;
        }

        internal IReadOnlyDictionary<int, Border[]> Realized => realized;

        internal void SetWindow(double top, double bottom)
        {
            // An unchanged window does nothing.
            if (window == (top, bottom))
                return;
            window = (top, bottom);
            var (first, last) = LinesIn(top, bottom);
            // Measure is invalidated only when a line inside the new window lacks cells; lines
            // that have left the window are dropped at the next measure pass instead.
            for (int line = first; line <= last; line++)
                if (!realized.ContainsKey(line))
                {
                    InvalidateMeasure();
                    return;
                }
        }

        internal void BringLineIntoView(int line)
        {
            // Lines out of range are ignored. The rectangle uses LineTop, so it can shift as lines
            // above get measured.
            if (line < 0 || line >= lineCount)
                return;
            BringIntoView(new Rect(
                0,
                LineTop(line),
                ActualWidth,
                LineHeight(line)
            ));
        }

        private (int First, int Last) LinesIn(double top, double bottom)
        {
            // First -1 and last -2 form an empty range, so a window that touches no line makes the
            // callers' loops run zero times.
            int first = -1, last = -2;
            var y = 0.0;
            for (int line = 0; line < lineCount; line++)
            {
                var height = LineHeight(line);
                if (y + height > top && y < bottom)
                {
                    if (first < 0) first = line;
                    last = line;
                }
                else if (y >= bottom)
                    break;
                y += height;
            }
            return (first, last);
        }

        protected override System.Windows.Size MeasureOverride(
            System.Windows.Size availableSize
        )
        {
            if (widths == null)
            {
                // One width per column over every line: the text plus the
                // label's padding and the cell's borders.
                var dpi = VisualTreeHelper.GetDpi(table.owner);
                // FormattedText needs the pixels-per-dip of the owner's display to measure text as
                // it renders.
                var pixelsPerDip = dpi.PixelsPerDip;
                widths = new double[table.columnCount];
                for (int line = 0; line < lineCount; line++)
                {
                    var isHeader = table.header.Count > 0 && line == 0;
                    var cells = isHeader
                        ? table.header
                        : table.rows[line - (table.header.Count > 0 ? 1 : 0)];
                    // A line longer than columnCount cannot occur, but the width array bounds the
                    // loop in any case.
                    for (int column = 0; column < cells.Count && column < widths.Length; column++)
                    {
                        // 12 is the label's left and right margins of 6 each; columns after the
                        // first add 1 for their left border. Example: text 40 wide in column 2
                        // gives 54, which the floor below raises to 72.
                        var cell = table.TextWidth(
                            cells[column].Content,
                            isHeader,
                            pixelsPerDip
                        ) + 12 + (column == 0 ? 0 : 1) + 1;
                        widths[column] = System.Math.Max(widths[column], cell);
                    }
                }
                // Columns keep a minimum width.
                for (int column = 0; column < widths.Length; column++)
                    widths[column] = System.Math.Max(MinimumColumnWidth, widths[column]);
            }

            // Realize the lines inside the window and drop the rest.
            var (first, last) = LinesIn(window.Top, window.Bottom);
            // The list is built first because entries are removed from the dictionary while
            // iterating.
            foreach (var line in realized.Keys
                .Where(line => line < first || line > last)
                .ToList())
            {
                foreach (var cell in realized[line])
                    Children.Remove(cell);
                realized.Remove(line);
            }
            for (int line = first; line <= last; line++)
            {
                if (realized.ContainsKey(line)) continue;
                // New lines are built with the current selection painted, so ShowSelection need
                // not run here.
                var cells = table.MakeRow(line);
                foreach (var cell in cells)
                    Children.Add(cell);
                realized[line] = cells;
            }

            var bodyHeight = double.PositiveInfinity;
            foreach (var entry in realized)
            {
                var cells = entry.Value;
                var rowHeight = 0.0;
                for (int column = 0; column < cells.Length; column++)
                {
                    // Each cell is measured at its column width with unlimited height; the tallest
                    // wrapped cell sets the line's height.
                    cells[column].Measure(new System.Windows.Size(
                        widths[column],
                        double.PositiveInfinity
                    ));
                    rowHeight = System.Math.Max(rowHeight, cells[column].DesiredSize.Height);
                }
                heights[entry.Key] = rowHeight;
                if (entry.Key > 0)
                    bodyHeight = System.Math.Min(bodyHeight, rowHeight);
            }
            // The first measured line replaces the estimate once.
            if (!madeRowHeight)
            {
                if (!double.IsPositiveInfinity(bodyHeight))
                {
                    estimatedHeight = bodyHeight;
                    madeRowHeight = true;
                }
            }
            // Unmeasured lines contribute the estimate, so the panel's height changes as lines are
            // measured.
            var height = 0.0;
            for (int line = 0; line < lineCount; line++)
                height += LineHeight(line);
            // The desired width is the column widths' sum; any extra given by the parent is spread
            // in ArrangeOverride.
            return new System.Windows.Size(widths.Sum(), height);
        }

        protected override System.Windows.Size ArrangeOverride(
            System.Windows.Size finalSize
        )
        {
            if (widths == null || widths.Length == 0)
                return finalSize;
            // Extra width is shared equally among columns. Example: final width 500, widths
            // summing to 380 over 4 columns gives each column 30 more; a narrower final size adds
            // nothing.
            var remaining = System.Math.Max(0, finalSize.Width - widths.Sum()) / widths.Length;
            var y = 0.0;
            for (int line = 0; line < lineCount; line++)
            {
                var height = LineHeight(line);
                // Lines without cells still advance y by their height, so realized lines sit where
                // they would in the full table.
                if (realized.TryGetValue(line, out var cells))
                {
                    var x = 0.0;
                    for (int column = 0; column < cells.Length; column++)
                    {
                        var width = widths[column] + remaining;
                        cells[column].Arrange(new Rect(
                            x,
                            y,
                            width,
                            height
                        ));
                        x += width;
                    }
                }
                y += height;
            }
            return finalSize;
        }
    }

    /// <summary>
    /// The payload of a cell's Tag, read back by CellAt; BodyRow is -1 for header cells.
    /// </summary>
    private sealed class CellPosition
    {
        public CellPosition(int bodyRow, int column, bool isHeader)
        {
            BodyRow = bodyRow;
            Column = column;
            IsHeader = isHeader;
        }

        public int BodyRow { get; }

        public int Column { get; }

        public bool IsHeader { get; }
    }
}
