/*
 * Hides the source text of markdown tables in the chat editor and puts a MarkdownTableView in its
 * place. Rebuild collapses every line of a table after its first one and records the table by that
 * first line. Through TableStart and TableElement, that line then yields one inline element
 * spanning the rest of the table's text. Views are created on demand, cached by the model token
 * index and dropped on Clear. SetWindow passes the visible vertical band to each table so it can
 * limit the rows it lays out.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.MarkdownEditor.Document;
using MelsaVel.Source.MarkdownEditor.Rendering;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.Service.AIChat.Markdown
{
    /// <summary>
    /// Tracks the tables in the Assistant's markdown view: collapses their source lines
    /// and shows each one as a <see cref="MarkdownTableView"/>.
    /// </summary>
    internal sealed class MarkdownTables
    {
        private sealed class TableSection
        {
            public TableSection(int tokenIndex, DocumentLine lastLine, CollapsedLineSection section)
            {
                TokenIndex = tokenIndex;
                LastLine = lastLine;
                Section = section;
            }

            public int TokenIndex { get; }
            public DocumentLine LastLine { get; }
            public CollapsedLineSection Section { get; }
        }

        private readonly MarkdownChatView view;
        /// <summary>
        /// Keyed by each table's first document line, which stays visible and hosts the inline
        /// view.
        /// </summary>
        private readonly Dictionary<DocumentLine, TableSection> sections =
            new Dictionary<DocumentLine, TableSection>();
        private readonly Dictionary<int, MarkdownTableView> tables = new Dictionary<int, MarkdownTableView>();
        /// <summary>
        /// Null until SetWindow runs. It is kept so that views created later in TableElement get
        /// the same band.
        /// </summary>
        private (double Top, double Bottom)? window;

        public MarkdownTables(MarkdownChatView view)
        {
            this.view = view;
        }

        internal void Clear()
        {
            foreach (TableSection row in sections.Values)
                row.Section?.Uncollapse();
            sections.Clear();
            tables.Clear();
        }

        internal void Rebuild(MarkdownRenderModel model)
        {
            // Clearing first uncollapses the old sections and drops the cached views, so views are
            // rebuilt for the new model's tokens.
            Clear();
            TextDocument? document = view.Editor.Document;
            if (document == null) return;
            foreach ((int start, int end, int tokenIndex) in model.Tables)
            {
                if (start >= document.TextLength) continue;
                DocumentLine firstLine = document.GetLineByOffset(start);
                DocumentLine lastLine = document.GetLineByOffset(Math.Max(start, Math.Min(end - 1, document.TextLength)));
                CollapsedLineSection? collapsed = lastLine.LineNumber > firstLine.LineNumber
                    ? view.TextView.CollapseLines(firstLine.NextLine!, lastLine)
                    : null;
                sections[firstLine] = new TableSection(tokenIndex, lastLine, collapsed!);
            }
        }

        internal int TableStart(DocumentLine line)
        {
            // Returns -1 when the line starts no table, when the table's last line has been
            // deleted, or when the token's start falls outside this line.
            if (!sections.TryGetValue(line, out TableSection row) || row.LastLine.IsDeleted) return -1;
            int start = view.Model!.Tokens[row.TokenIndex].Range.Location;
            return start < line.Offset || start > line.EndOffset ? -1 : start;
        }

        internal VisualLineElement TableElement(DocumentLine line, int offset)
        {
            if (!sections.TryGetValue(line, out TableSection row) || row.LastLine.IsDeleted) return null!;
            // The element covers everything from offset to the end of the table's last line. A
            // zero or negative length yields no element.
            int length = row.LastLine.EndOffset - offset;
            if (length <= 0) return null!;

            if (!tables.TryGetValue(row.TokenIndex, out MarkdownTableView table))
                tables[row.TokenIndex] = table = new MarkdownTableView(view.Model!.Tokens[row.TokenIndex], view);
            // Width follows the available text width, but never goes below 72.
            table.Width = Math.Max(72, view.AvailableTextWidth);
            if (window is (double top, double bottom))
            {
                // Shifts the stored band into the table's own space by subtracting the line's
                // visual top plus the table's top margin and border.
                double tableTop = view.TextView.GetVisualTopByDocumentLine(line.LineNumber) + table.Margin.Top + table.BorderThickness.Top;
                table.SetRowWindow(top - tableTop, bottom - tableTop);
            }
            return new InlineObjectElement(length, table);
        }

        internal double EstimateHeight(int tokenIndex) =>
            MarkdownTableView.EstimateHeight(view.Model!.Tokens[tokenIndex], view);

        internal void SetWindow(double top, double bottom)
        {
            window = (top, bottom);
            foreach (MarkdownTableView table in tables.Values)
            {
                // Views that are not shown on screen are skipped, and so are those with no common
                // ancestor with the text view, where TranslatePoint throws.
                if (PresentationSource.FromVisual(table) == null) continue;
                double tableTop;
                try
                {
                    tableTop = view.TextView
                        .TranslatePoint(new Point(), table)
                        .Y - table.RowsOrigin.Y;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                table.SetRowWindow(top + tableTop, bottom + tableTop);
            }
        }

        internal bool Contains(DependencyObject? source) => TableOf(source) != null;
        internal string? SelectedRowsMarkdown(DependencyObject? source) => TableOf(source)?.SelectedRowsMarkdown();

        internal ContextMenu? MenuAt(DependencyObject source) => TableOf(source)?.MenuAt(source);

        /// <summary>
        /// Walks up from the source through visual parents, or logical parents for non-visual
        /// elements such as text runs, until it reaches a table view or runs out of parents.
        /// </summary>
        private static MarkdownTableView? TableOf(DependencyObject? source)
        {
            while (source != null)
            {
                if (source is MarkdownTableView table) return table;
                source = source is Visual
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            return null;
        }
    }
}
