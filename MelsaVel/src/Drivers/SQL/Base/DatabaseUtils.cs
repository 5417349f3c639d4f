using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using MelsaVel.Source.Drivers.RedisDB;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// Quoting of identifiers and literals in each SQL dialect, and the conversions drivers share
    /// when they read native client buffers.
    /// </summary>
    public static class DatabaseUtils
    {
        #region Quoting

        /// <summary>"name" (ANSI identifier); a double quote inside is doubled.</summary>
        public static string AddDoubleQuote(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>`name` (MySQL identifier); a backtick inside is doubled.</summary>
        public static string AddBacktickQuote(string value)
        {
            return "`" + (value ?? "").Replace("`", "``") + "`";
        }

        /// <summary>'text' (string literal); a single quote inside is doubled.</summary>
        public static string AddSingleQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>[name] (SQL Server identifier); a closing bracket inside is doubled.</summary>
        public static string AddSquareBracketQuote(string value)
        {
            return "[" + (value ?? "").Replace("]", "]]") + "]";
        }

        public static string AddDoubleQuoteColumns(IEnumerable<string> columns)
        {
            return string.Join(",", columns.Select(AddDoubleQuote));
        }

        public static string AddBacktickQuoteColumns(IEnumerable<string> columns)
        {
            return string.Join(",", columns.Select(AddBacktickQuote));
        }

        public static string AddSquareBracketQuoteColumns(IEnumerable<string> columns)
        {
            return string.Join(",", columns.Select(AddSquareBracketQuote));
        }

        /// <summary>
        /// A value wrapped in the quote (a SQL string literal by default, or a field of a delimited
        /// text file), with the quote inside doubled. An empty quote leaves the value as it is.
        /// </summary>
        public static string AddQuote(string value, string quote = "'")
        {
            if (string.IsNullOrEmpty(quote)) return value;
            return quote + (value ?? "").Replace(quote, quote + quote) + quote;
        }

        /// <summary>
        /// An identifier that PostgreSQL-like servers would fold or not parse bare is double
        /// quoted; a plain lower-case name or one already quoted stays as it is.
        /// </summary>
        public static string AddDoubleQuoteIfNeeded(string value)
        {
            if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\"")) return value;
            if (Regex.IsMatch(value, "^[a-z_][a-z0-9_$]*$")) return value;
            return AddDoubleQuote(value);
        }

        /// <summary>A Redis command argument, quoted when it would not stay one word.</summary>
        public static string AddQuoteIfNeeded(string value)
        {
            return RDQuote.AddQuoteIfNeeded(value);
        }

        /// <summary>
        /// A command-line argument (a password after -p) in double quotes, with a double quote or
        /// a backslash before one escaped by a backslash.
        /// </summary>
        public static string AddEscapeQuote(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }
                backslashes = 0;
                builder.Append(c);
            }
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// An identifier as written in SQL back to its name: the outer quotes ("", ``, [] or '')
        /// go and a doubled quote inside becomes one. An unquoted value stays as it is.
        /// </summary>
        public static string RemoveQuoteAndEscape(string value)
        {
            if (value == null || value.Length < 2) return value;
            char first = value[0], last = value[value.Length - 1];
            string inner = value.Substring(1, value.Length - 2);
            if (first == '"' && last == '"') return inner.Replace("\"\"", "\"");
            if (first == '`' && last == '`') return inner.Replace("``", "`");
            if (first == '\'' && last == '\'') return inner.Replace("''", "'");
            if (first == '[' && last == ']') return inner.Replace("]]", "]");
            return value;
        }

        /// <summary>The outer quotes of a quoted word go; nothing inside changes.</summary>
        public static string RemoveQuoteIfNeeded(string value)
        {
            if (value == null || value.Length < 2) return value;
            char first = value[0], last = value[value.Length - 1];
            if (first == '"' && last == '"' || first == '`' && last == '`' || first == '\'' && last == '\'' || first == '[' && last == ']')
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }

        /// <summary>Whether the text is a number as SQL writes it: 12, -3.5, .5, 1e10.</summary>
        public static bool IsNumericLiteral(string value)
        {
            return value != null && Regex.IsMatch(value.Trim(), @"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?$");
        }

        public static List<string> Trim(List<string> values)
        {
            return values.Select(value => value.Trim()).ToList();
        }

        #endregion

        #region Native buffers

        /// <summary>A NUL-terminated UTF-8 string; null for a null pointer.</summary>
        public static string StringFromNativeUtf8(IntPtr pointer)
        {
            return pointer == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(pointer);
        }

        /// <summary>length bytes of UTF-8 text; null for a null pointer.</summary>
        public static string StringFromNativeUtf8(IntPtr pointer, int length)
        {
            if (pointer == IntPtr.Zero) return null;
            return length <= 0 ? "" : Marshal.PtrToStringUTF8(pointer, length);
        }

        public static unsafe string StringFromNativeUtf8(byte* pointer)
        {
            return StringFromNativeUtf8((IntPtr)pointer);
        }

        public static unsafe string StringFromNativeUtf8(byte* pointer, int length)
        {
            return StringFromNativeUtf8((IntPtr)pointer, length);
        }

        /// <summary>A NUL-terminated UTF-8 string in a fixed buffer declared with wider elements.</summary>
        public static unsafe string StringFromNativeUtf8(uint* pointer)
        {
            return StringFromNativeUtf8((IntPtr)pointer);
        }

        /// <summary>length bytes as upper-case hex digits, two a byte; null for a null pointer.</summary>
        public static string IntPtrToHexString(IntPtr pointer, int length)
        {
            if (pointer == IntPtr.Zero) return null;
            if (length <= 0) return "";
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Hex text (optionally with a \x or 0x prefix) to its bytes; null when it is not hex.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            if (hex == null) return null;
            if (hex.StartsWith("\\x") || hex.StartsWith("0x") || hex.StartsWith("0X")) hex = hex.Substring(2);
            if (hex.Length % 2 != 0) return null;
            try
            {
                return Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>A NULL-terminated array of C strings (as the Mongo client returns names).</summary>
        public static unsafe List<string> IntPtrToListString(char** pointer)
        {
            var list = new List<string>();
            if (pointer == null) return list;
            var items = (IntPtr*)pointer;
            for (int i = 0; items[i] != IntPtr.Zero; i++)
            {
                list.Add(Marshal.PtrToStringUTF8(items[i]) ?? "");
            }
            return list;
        }

        #endregion

        #region Time parts

        /// <summary>An hour, minute or second as two digits.</summary>
        public static string TimeDigit(long value)
        {
            return value.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>The nanoseconds of a second as nine digits.</summary>
        public static string NanoDigit(long value)
        {
            return value.ToString("000000000", CultureInfo.InvariantCulture);
        }

        #endregion

        #region Query text

        /// <summary>
        /// The parts of the first table a query reads from, as written (quotes kept): for
        /// SELECT * FROM "s"."t" WHERE ... that is "s" and "t". Empty when there is no FROM.
        /// </summary>
        public static List<string> GuessTableName(string query)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(query)) return names;
            int index = FindKeyword(query, "from");
            if (index < 0) return names;
            int i = index + 4;
            while (true)
            {
                while (i < query.Length && char.IsWhiteSpace(query[i])) i++;
                if (i >= query.Length) break;
                int start = i;
                char c = query[i];
                char close = c == '"' ? '"' : c == '`' ? '`' : c == '[' ? ']' : '\0';
                if (close != '\0')
                {
                    i++;
                    while (i < query.Length)
                    {
                        if (query[i] == close)
                        {
                            if (close != ']' && i + 1 < query.Length && query[i + 1] == close) { i += 2; continue; }
                            if (close == ']' && i + 1 < query.Length && query[i + 1] == ']') { i += 2; continue; }
                            i++;
                            break;
                        }
                        i++;
                    }
                }
                else
                {
                    while (i < query.Length && (char.IsLetterOrDigit(query[i]) || query[i] == '_' || query[i] == '$' || query[i] == '#' || query[i] == '@' || query[i] == '-')) i++;
                }
                if (i == start) break;
                names.Add(query.Substring(start, i - start));
                while (i < query.Length && char.IsWhiteSpace(query[i])) i++;
                if (i < query.Length && query[i] == '.')
                {
                    i++;
                    continue;
                }
                break;
            }
            // A subquery or a function is no table.
            if (names.Count == 0 || names[0].StartsWith("(")) return new List<string>();
            return names;
        }

        /// <summary>The index of a keyword outside quotes and comments, or -1.</summary>
        private static int FindKeyword(string query, string keyword)
        {
            for (int i = 0; i < query.Length; i++)
            {
                char c = query[i];
                if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    i++;
                    while (i < query.Length && query[i] != close) i++;
                    continue;
                }
                if (c == '-' && i + 1 < query.Length && query[i + 1] == '-')
                {
                    while (i < query.Length && query[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < query.Length && query[i + 1] == '*')
                {
                    int end = query.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? query.Length : end + 1;
                    continue;
                }
                if (string.Compare(query, i, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) == 0
                    && (i == 0 || !IsWordChar(query[i - 1]))
                    && (i + keyword.Length >= query.Length || !IsWordChar(query[i + keyword.Length])))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';

        #endregion

        #region MySQL

        /// <summary>
        /// The mysqldump command for a gzipped backup: like the plain one but with no
        /// --result-file, so the dump comes on standard output to be compressed.
        /// </summary>
        public static List<string> MySQLGzipBackupCommand(string ssl, string user, string password, string host, string port,
            bool useSocket, string socket, string database, List<string> options, string version)
        {
            string login = useSocket
                ? " --protocol=socket -S " + AddSingleQuote(socket) + " -u " + user
                : " -h " + host + " -P " + port + " -u " + user;
            if (!string.IsNullOrEmpty(password))
            {
                login += " -p" + AddEscapeQuote(password);
            }
            return new List<string>
            {
                "dump_" + version,
                ssl + login + " " + string.Join(" ", options) + " " + AddDoubleQuote(database)
            };
        }

        /// <summary>
        /// The ALTER TABLE clause that adds an index row of the structure editor: PRIMARY KEY,
        /// UNIQUE, FULLTEXT or SPATIAL by the row's kind, its columns (comma-separated in
        /// column_name, each with its prefix length from index_length), and USING for BTREE/HASH.
        /// </summary>
        public static string BuildMySQLAddIndexClause(SQLItem item, RowInterface row)
        {
            var name = row.LastRaw("index_name") ?? "";
            var algorithm = (row.LastRaw("index_algorithm") ?? "").Trim().ToUpperInvariant();
            var unique = (row.LastRaw("is_unique") ?? "").Trim().ToUpperInvariant();
            var columns = (row.LastRaw("column_name") ?? "").Split(',').Select(column => column.Trim()).Where(column => column.Length > 0).ToList();
            var lengths = (row.LastRaw("index_length") ?? "").Split(',').Select(length => length.Trim()).ToList();
            var parts = new List<string>();
            for (int i = 0; i < columns.Count; i++)
            {
                // The index tab shows a prefix index's column as name(length).
                var prefixed = Regex.Match(columns[i], @"^(.*\S)\s*\((\d+)\)$");
                var part = AddBacktickQuote(RemoveQuoteAndEscape(prefixed.Success ? prefixed.Groups[1].Value : columns[i]));
                var length = prefixed.Success ? prefixed.Groups[2].Value : i < lengths.Count ? lengths[i] : "";
                if (int.TryParse(length, NumberStyles.Integer, CultureInfo.InvariantCulture, out var prefix) && prefix > 0)
                {
                    part += "(" + prefix.ToString(CultureInfo.InvariantCulture) + ")";
                }
                parts.Add(part);
            }
            var columnList = "(" + string.Join(",", parts) + ")";
            if (name.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase))
            {
                return "ADD PRIMARY KEY " + columnList;
            }
            string kind;
            if (algorithm == "FULLTEXT" || algorithm == "SPATIAL")
            {
                kind = algorithm + " INDEX";
            }
            else if (unique == "TRUE" || unique == "1" || unique == "YES")
            {
                kind = "UNIQUE INDEX";
            }
            else
            {
                kind = "INDEX";
            }
            var clause = "ADD " + kind + " " + AddBacktickQuote(name) + " " + columnList;
            if (algorithm == "BTREE" || algorithm == "HASH")
            {
                clause += " USING " + algorithm;
            }
            return clause;
        }

        #endregion
    }
}
