using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Export file names made of patterns: each pattern names a part of the export (connection,
    /// database, schema, table) or of the time it runs (year to second); any other token, such as
    /// "-" or "metrics", is kept as written.
    /// </summary>
    public static class ExportFileNameService
    {
        public static readonly List<string> AvailablePatterns = new List<string>
        {
            "connection name", "database name", "schema name", "table name", "year", "month", "day", "hour", "minute", "second"
        };

        // The characters Windows refuses in a file name.
        private static readonly char[] InvalidFileNameChars = "\\/:*?\"<>|".ToCharArray();

        /// <summary>
        /// The patterns joined in order, each with its value now; the context's default name when
        /// they give nothing.
        /// </summary>
        public static string Resolve(IEnumerable<string> patterns, ExportFileNameContext context)
        {
            context ??= new ExportFileNameContext();
            var now = DateTime.Now;
            var name = new StringBuilder();
            foreach (var pattern in patterns ?? Enumerable.Empty<string>())
            {
                switch (pattern)
                {
                    case "connection name": name.Append(context.Connection?.Name ?? ""); break;
                    case "database name": name.Append(context.DatabaseName ?? ""); break;
                    case "schema name": name.Append(context.SchemaName ?? ""); break;
                    case "table name": name.Append(string.IsNullOrEmpty(context.TableName) ? context.TableNameFallback ?? "" : context.TableName); break;
                    case "year": name.Append(now.ToString("yyyy")); break;
                    case "month": name.Append(now.ToString("MM")); break;
                    case "day": name.Append(now.ToString("dd")); break;
                    case "hour": name.Append(now.ToString("HH")); break;
                    case "minute": name.Append(now.ToString("mm")); break;
                    case "second": name.Append(now.ToString("ss")); break;
                    default: name.Append(pattern ?? ""); break;
                }
            }
            var resolved = name.ToString();
            return string.IsNullOrWhiteSpace(resolved) ? context.DefaultName ?? "" : resolved;
        }

        /// <summary>
        /// A name Windows accepts: refused and control characters become "_", and trailing dots
        /// and spaces go; an empty name becomes "untitled".
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            var clean = new string((name ?? "").Select(c => InvalidFileNameChars.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
                .Trim().TrimEnd('.', ' ');
            return clean.Length == 0 ? "untitled" : clean;
        }

        /// <summary>
        /// The path of folder/baseName.extension, with " (n)" added to the name when that file
        /// exists or the path is in used; the path chosen joins used.
        /// </summary>
        public static string BuildUniquePath(string folder, string baseName, string extension, HashSet<string> used)
        {
            var name = SanitizeFileName(baseName);
            var suffix = string.IsNullOrEmpty(extension) ? "" : "." + extension;
            var path = Path.Combine(folder, name + suffix);
            for (int i = 1; File.Exists(path) || (used != null && used.Contains(path, StringComparer.OrdinalIgnoreCase)); i++)
                path = Path.Combine(folder, $"{name} ({i}){suffix}");
            used?.Add(path);
            return path;
        }
    }
}
