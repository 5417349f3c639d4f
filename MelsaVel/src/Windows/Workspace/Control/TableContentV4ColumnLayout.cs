/*
 * Stores column widths, each raised to at least 24, along with running sums of those widths that
 * are rebuilt after every change. Reset and SetWidth change the widths. OffsetOf reads a column's
 * left edge from the sums, and FindColumnAtOffset binary-searches them to map a horizontal
 * position back to a column.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed class TableContentV4ColumnLayout
    {
        internal int Count
        {
            get { return Widths.Count; }
        }

        internal long TotalWidth
        {
            // The last running sum is the sum of all widths, or zero when there are no columns.
            get { return Prefix.Length == 0 ? 0L : Prefix[Prefix.Length - 1]; }
        }

        internal int this[int index]
        {
            get { return Widths[index]; }
        }

        internal void Reset(IReadOnlyList<int> widths)
        {
            Widths.Clear();
            for (int index = 0; index < widths.Count; index++)
            {
                Widths.Add(System.Math.Max(24, widths[index]));
            }

            RebuildPrefix();
        }

        internal void SetWidth(int index, int width)
        {
            if (index < 0 || index >= Widths.Count)
            {
                return;
            }

            Widths[index] = System.Math.Max(24, width);
            RebuildPrefix();
        }

        internal long OffsetOf(int index)
        {
            // A left edge is the sum of the widths before that column, so widths 30,50 give
            // offsets 0,30,80; indexes past the end give the total.
            if (index <= 0)
            {
                return 0;
            }

            if (index < Prefix.Length)
            {
                return Prefix[index - 1];
            }

            return TotalWidth;
        }

        internal int FindColumnAtOffset(long offset)
        {
            if (Widths.Count == 0)
            {
                return -1;
            }

            // Offsets outside the columns are clamped to the first or last column.
            offset = System.Math.Max(0, System.Math.Min(System.Math.Max(0L, TotalWidth - 1), offset));
            int low = 0;
            int high = Prefix.Length - 1;
            // Finds the first running sum greater than offset: with sums 30,80,104, an offset of
            // 30 gives index 1, because a column's right edge starts the next column.
            while (low < high)
            {
                int middle = low + ((high - low) >> 1);
                if (Prefix[middle] <= offset)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            return low;
        }

        private void RebuildPrefix()
        {
            Prefix = new long[Widths.Count];
            long total = 0;
            for (int index = 0; index < Widths.Count; index++)
            {
                total += Widths[index];
                Prefix[index] = total;
            }
        }

        private readonly List<int> Widths = new List<int>();
        private long[] Prefix = System.Array.Empty<long>();
    }
}
