using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelsaVel.Source.Chart;

namespace MelsaVel.Source.Service
{
    public static partial class DatabaseHelper
    {
        private static readonly Regex ChartAxisPattern = new Regex(@"\b([xy])\s*[:=]\s*(.+?)(?=\s+\b[xy]\s*[:=]|$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Reads the chart hint a query starts with (such as "-- barchart x: month y: total, count"):
        /// the style the hint names (bar, line or pie; a bare "chart" names none), the column of the
        /// x-axis and the columns of the y-axis. Empty when the hint says nothing.
        /// </summary>
        public static Dictionary<string, object> GetChartInfo(string query, string hint)
        {
            var info = new Dictionary<string, object>();
            string text = query.TrimStart();
            if (!text.StartsWith(hint, StringComparison.OrdinalIgnoreCase)) return info;

            string word = hint.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last().ToLowerInvariant();
            if (word == "barchart") info["ChartStyle"] = TPChartStyle.Bar;
            else if (word == "linechart") info["ChartStyle"] = TPChartStyle.Line;
            else if (word == "piechart") info["ChartStyle"] = TPChartStyle.Pie;

            int lineEnd = text.IndexOfAny(new[] { '\r', '\n' });
            string rest = (lineEnd < 0 ? text : text.Substring(0, lineEnd)).Substring(hint.Length).Trim();
            foreach (Match match in ChartAxisPattern.Matches(rest))
            {
                var columns = match.Groups[2].Value.Split(',')
                    .Select(column => column.Trim().Trim('`', '"', '\'', '[', ']'))
                    .Where(column => column.Length > 0)
                    .ToList();
                if (columns.Count == 0) continue;
                if (char.ToLowerInvariant(match.Groups[1].Value[0]) == 'x')
                    info["ChartXColumn"] = columns[0];
                else
                    info["ChartYColumns"] = columns;
            }
            return info;
        }
    }
}
