/*
 * Turns one row cell into the text shown in the structure tree. It shortens values the same way
 * the grid does and flags constants, NULL and empty values as placeholders so the caller can style
 * them apart from real data.
 */
using System.Linq;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    internal static class StructureTreeCellDisplay
    {
        /// <summary>
        /// Cuts text longer than 500 characters to 500 plus an ellipsis, then keeps only the first
        /// line. For example, a\nb becomes a..., a value that starts with a line feed becomes just
        /// ..., and an empty string stays empty.
        /// </summary>
        private static string TruncateRawLikeGrid(string raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (raw.Length > 500)
            {
                raw = raw.Substring(0, 500) + "...";
            }

            int lineFeed = raw.IndexOf('\n');
            if (lineFeed == 0)
            {
                return "...";
            }

            if (lineFeed > 0)
            {
                return raw.Substring(0, lineFeed) + "...";
            }

            return raw;
        }

        private static bool IsTrueValue(string val)
        {
            // True when the trimmed value starts with t, y or 1 in either case, so Yes and 1 both
            // show as TRUE. Blank input is false.
            return !string.IsNullOrWhiteSpace(val) && "ty1".IndexOf(char.ToLowerInvariant(val.Trim()[0])) >= 0;
        }

        private static string FormatNonPlaceholder(Interfaces.ColumnInterface column, string val)
        {
            if (column != null && column.IsBool())
            {
                return IsTrueValue(val) ? "TRUE" : "FALSE";
            }

            if (column != null && column.IsBytea())
            {
                return "BINARY";
            }

            return val;
        }

        /// <summary>
        /// Display string plus whether it is a constant, NULL or EMPTY placeholder.
        /// </summary>
        public static (string Display, bool IsPlaceholder) GetDisplay(Interfaces.RowInterface row, int columnIndex)
        {
            if (row == null)
            {
                return ("", false);
            }

            // A constant takes precedence over the value. After that, null and empty raw values
            // become the NULL and EMPTY markers, and only real values get bool or binary
            // formatting.
            string constant = row.Constant(columnIndex);
            string raw = TruncateRawLikeGrid(row.LastRaw(columnIndex));
            Interfaces.ColumnInterface column = row.AllColumns.FirstOrDefault(c => c.Index == columnIndex);

            if (constant != null)
            {
                return (constant, true);
            }

            if (raw == null)
            {
                return ("NULL", true);
            }

            if (raw.Length == 0)
            {
                return ("EMPTY", true);
            }

            return (FormatNonPlaceholder(column, raw), false);
        }
    }
}
