/*
 * Describes the entries of a grid jump list: result columns, row targets, row matches, headers and
 * notes. GridJumpColumn pairs a column with its optional grid position, search ranges and detail
 * text. GridJumpItem wraps one entry through a factory per kind, so Kind says which of Text,
 * Column, Target or Match is set. The list uses IsSelectable, Key and Height to decide which
 * entries can be chosen, to tell entries apart and to lay them out.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Holds a result column with its nullable grid column index, the QuerySearchRange list and a
    /// detail string, all stored exactly as passed in.
    /// </summary>
    internal sealed class GridJumpColumn
    {
        internal GridJumpColumn(int? gridColumn, MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column, IReadOnlyList<QuerySearchRange> ranges, string detail)
        {
            GridColumn = gridColumn;
            Column = column;
            Ranges = ranges;
            Detail = detail;
        }

        internal int? GridColumn { get; }
        internal MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface Column { get; }
        internal IReadOnlyList<QuerySearchRange> Ranges { get; }
        internal string Detail { get; }
    }

    internal sealed class GridJumpItem
    {
        /// <summary>
        /// Private, so only the factories below create items; each factory sets the one field its
        /// kind uses and leaves the others null.
        /// </summary>
        GridJumpItem(GridJumpItemKind kind, string text, GridJumpColumn column, GridJumpRowTarget target, GridJumpRowMatch match)
        {
            Kind = kind;
            Text = text;
            Column = column;
            Target = target;
            Match = match;
        }

        internal GridJumpItemKind Kind { get; }
        internal string Text { get; }
        internal GridJumpColumn Column { get; }
        internal GridJumpRowTarget Target { get; }
        internal GridJumpRowMatch Match { get; }

        internal static GridJumpItem Header(string text)
        {
            return new GridJumpItem(GridJumpItemKind.Header, text, null, null, null);
        }

        internal static GridJumpItem Note(string text)
        {
            return new GridJumpItem(GridJumpItemKind.Note, text, null, null, null);
        }

        internal static GridJumpItem ForColumn(GridJumpColumn column)
        {
            return new GridJumpItem(GridJumpItemKind.Column, null, column, null, null);
        }

        internal static GridJumpItem ForTarget(GridJumpRowTarget target)
        {
            return new GridJumpItem(GridJumpItemKind.RowTarget, null, null, target, null);
        }

        internal static GridJumpItem ForMatch(GridJumpRowMatch match)
        {
            return new GridJumpItem(GridJumpItemKind.RowMatch, null, null, null, match);
        }

        internal bool IsSelectable
        {
            get
            {
                switch (Kind)
                {
                    case GridJumpItemKind.Header:
                        return false;
                    case GridJumpItemKind.Note:
                        return false;
                    case GridJumpItemKind.RowTarget:
                        // A row target can be chosen unless its kind is Beyond.
                        return Target.Kind != GridJumpRowTargetKind.Beyond;
                    // Column and RowMatch items are always selectable.
                    default:
                        return true;
                }
            }
        }

        internal string Key
        {
            // Each kind gets its own prefix, so items of different kinds never share a key; for
            // example, column index 3 named "id" gives "column:3:id".
            get
            {
                switch (Kind)
                {
                    case GridJumpItemKind.Header:
                        return "header:" + Text;
                    case GridJumpItemKind.Note:
                        return "note:" + Text;
                    case GridJumpItemKind.Column:
                        return "column:" + Column.Column.Index + ":" + Column.Column.Name;
                    case GridJumpItemKind.RowTarget:
                        return "target:" + Target.Key;
                    // Only RowMatch items reach this branch, so it relies on Match being set.
                    default:
                        return "row:" + Match.Row;
                }
            }
        }

        internal double Height
        {
            get
            {
                // Header rows are 22 high and every other item is 26, so a list's total height
                // depends on its mix of kinds.
                return Kind == GridJumpItemKind.Header ? 22 : 26;
            }
        }
    }
}
