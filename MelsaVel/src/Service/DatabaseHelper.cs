using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Helpers shared by the drivers, the workspace and the exports: reshaping result rows,
    /// splitting and cleaning query text, and reading definition rows.
    /// </summary>
    public static partial class DatabaseHelper
    {
        /// <summary>
        /// Catalog queries return one row per column pair of a composite key. Rows that hold the
        /// same values in <paramref name="mergeColumns"/> are merged into the first of them, and the
        /// values of <paramref name="splitColumns"/> are joined with ',' in row order, so callers
        /// split them back into column lists. The order of first appearance is kept.
        /// </summary>
        public static List<RowInterface> PreprocesRows(this List<RowInterface> rows, List<string> splitColumns, List<string> mergeColumns)
        {
            var result = new List<RowInterface>();
            if (rows == null) return result;

            var groups = new Dictionary<string, (RowInterface Row, List<List<string>> Values)>();
            foreach (RowInterface row in rows)
            {
                if (row == null) continue;
                string key = string.Join("\u001F", mergeColumns.Select(name => row.Raw(name) ?? "\u0000"));
                if (!groups.TryGetValue(key, out var group))
                {
                    group = (row, splitColumns.Select(_ => new List<string>()).ToList());
                    groups[key] = group;
                    result.Add(row);
                }
                for (int i = 0; i < splitColumns.Count; i++)
                {
                    string value = row.Raw(splitColumns[i]);
                    if (value != null) group.Values[i].Add(value);
                }
            }

            foreach (var group in groups.Values)
            {
                for (int i = 0; i < splitColumns.Count; i++)
                {
                    if (group.Values[i].Count > 1)
                    {
                        group.Row.Set(string.Join(",", group.Values[i]), splitColumns[i]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The statements of the text as the workspace runs them, and whether every one of them
        /// only reads. With <paramref name="safeMode"/>, text in DELIMITER blocks is kept together.
        /// </summary>
        public static (List<string>, bool) SplitQueries(DatabaseService databaseSv, string query, bool safeMode = false)
        {
            var (queries, _) = QueryClassifier.SplitQueries(databaseSv, query, safeMode);
            bool readOnly = QueryClassifier.ClassifyTier(query, databaseSv).Tier == QueryTier.Safe;
            return (queries, readOnly);
        }

        /// <summary>
        /// The text without its comments: "-- ..." to the end of the line and "/* ... */" blocks.
        /// Quoted strings and quoted names are copied as they stand; line breaks are kept.
        /// </summary>
        public static string RemoveComment(string query)
        {
            if (string.IsNullOrEmpty(query)) return query ?? "";

            var sb = new StringBuilder(query.Length);
            int i = 0;
            while (i < query.Length)
            {
                char c = query[i];
                if (c == '\'' || c == '"' || c == '`')
                {
                    int end = i + 1;
                    while (end < query.Length)
                    {
                        if (query[end] == '\\' && c != '`' && end + 1 < query.Length)
                        {
                            end += 2;
                            continue;
                        }
                        if (query[end] == c)
                        {
                            // A doubled quote stays inside the string.
                            if (end + 1 < query.Length && query[end + 1] == c)
                            {
                                end += 2;
                                continue;
                            }
                            break;
                        }
                        end++;
                    }
                    end = Math.Min(end, query.Length - 1);
                    sb.Append(query, i, end - i + 1);
                    i = end + 1;
                }
                else if (c == '-' && i + 1 < query.Length && query[i + 1] == '-')
                {
                    while (i < query.Length && query[i] != '\n' && query[i] != '\r') i++;
                }
                else if (c == '/' && i + 1 < query.Length && query[i + 1] == '*')
                {
                    int close = query.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? query.Length : close + 2;
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The creation statement held by a definition row. SHOW CREATE results carry it in a
        /// "Create ..." column beside the item's name; catalog queries name it create_statement;
        /// drivers that return the definition alone give it as the only column.
        /// </summary>
        public static string GetItemDefinition(RowInterface row)
        {
            if (row == null) return null;
            foreach (ColumnInterface column in row.AllColumns)
            {
                if (column.Name != null && column.Name.StartsWith("Create ", StringComparison.OrdinalIgnoreCase))
                {
                    return row.Raw(column.Index);
                }
            }
            return row.Raw("create_statement") ?? row.Raw(0);
        }
    
        /// <summary>
        /// The statement with the connection's row limit added, when the driver takes one and the
        /// statement is a plain SELECT that sets no limit of its own (no LIMIT, FETCH FIRST/NEXT,
        /// TOP or ROWNUM), selects into nothing and locks nothing. Oracle gets FETCH FIRST n ROWS
        /// ONLY, the others LIMIT n. A limit of 0 or less leaves every statement as it is.
        /// </summary>
        public static AutoLimitQuery GetQueryWithLimit(string query, int limit, DatabaseService databaseSv)
        {
            var result = new AutoLimitQuery(query);
            var database = databaseSv?.database;
            if (limit <= 0 || string.IsNullOrWhiteSpace(query) || database == null || !database.SupportLimitQueryRowsReturned)
            {
                return result;
            }

            string body = RemoveComment(query).Trim();
            bool endsWithSemicolon = body.EndsWith(";", StringComparison.Ordinal);
            body = body.TrimEnd(';', ' ', '\t', '\r', '\n');
            // Quoted text is emptied before the keywords are looked for, so a word inside a
            // string or a quoted name does not count.
            string words = Regex.Replace(body, "'(?:[^']|'')*'|\"(?:[^\"]|\"\")*\"|`[^`]*`", "''");
            if (!Regex.IsMatch(words, @"^\(*\s*SELECT\b", RegexOptions.IgnoreCase)
                || Regex.IsMatch(words, @"\b(LIMIT|ROWNUM|TOP|INTO|FOR\s+UPDATE|FOR\s+SHARE)\b|\bFETCH\s+(FIRST|NEXT)\b", RegexOptions.IgnoreCase))
            {
                return result;
            }

            string clause = database.Driver() == SQLDriver.Oracle
                ? " FETCH FIRST " + limit + " ROWS ONLY"
                : " LIMIT " + limit;
            result.FinalQuery = body + clause + (endsWithSemicolon ? ";" : "");
            return result;
        }
    
        private static IEnumerable<SQLItem> SessionItems(DatabaseService databaseSv)
        {
            return databaseSv.Tables.Concat(databaseSv.Functions).Concat(databaseSv.Sequences).Where(item => item != null);
        }

        /// <summary>Whether the session holds a change not yet committed: a new, dropped or edited item.</summary>
        public static bool IsModified(DatabaseService databaseSv)
        {
            if (databaseSv == null) return false;
            return SessionItems(databaseSv).Any(item => item.WillInsert || item.WillDelete || item.IsModified());
        }

        /// <summary>
        /// Drops every pending change of the session: items that were never saved leave their
        /// lists, dropped items are kept, and edited items and their rows show their stored values
        /// again. The undo history, which only held those changes, is emptied.
        /// </summary>
        public static void DiscardChanges(DatabaseService databaseSv)
        {
            if (databaseSv == null) return;
            databaseSv.Tables.RemoveAll(item => item != null && item.WillInsert);
            databaseSv.Functions.RemoveAll(item => item != null && item.WillInsert);
            databaseSv.Sequences.RemoveAll(item => item != null && item.WillInsert);
            foreach (SQLItem item in SessionItems(databaseSv).ToList())
            {
                item.WillDelete = false;
                item.WillIgnoreForeignKey = false;
                item.WillCascade = false;
                item.WillRestartIdentity = false;
                item.DiscardChanges();
                item.ForeignKeys.RemoveAll(key => key.WillInsert);
                foreach (var key in item.ForeignKeys)
                {
                    key.WillDelete = false;
                    key.EditedForeignKey = null;
                }
            }
            databaseSv.DiscardUndoRedoStacks();
            databaseSv.NotifyItemModelChanged();
        }
    
        /// <summary>
        /// Whether the driver's row count can be read from the server's statistics instead of
        /// counting: the PostgreSQL family (PostgreSQL, Greenplum, CockroachDB, Redshift), the
        /// MySQL family, SQL Server, Oracle and ClickHouse.
        /// </summary>
        public static bool IsSupportEstimate(SQLDriver driver)
        {
            switch (driver)
            {
                case SQLDriver.PostgreSQL:
                case SQLDriver.Greenplum:
                case SQLDriver.Cockroach:
                case SQLDriver.Redshift:
                case SQLDriver.MySQL:
                case SQLDriver.MariaDB:
                case SQLDriver.MicrosoftSQLServer:
                case SQLDriver.Oracle:
                case SQLDriver.ClickHouse:
                    return true;
                default:
                    return false;
            }
        }
    
        /// <summary>
        /// The average size of a row's values as UTF-8 bytes (one more byte per value for its
        /// separator), measured on up to <paramref name="sampleSize"/> rows spread over the list.
        /// Exports use it to size their batches; an empty list gives 0.
        /// </summary>
        public static long EstimateBytesPerRow(List<RowInterface> rows, List<ColumnInterface> columns, int sampleSize = 20)
        {
            if (rows == null || rows.Count == 0 || columns == null || columns.Count == 0) return 0;
            int samples = Math.Max(1, Math.Min(sampleSize, rows.Count));
            double step = (double)rows.Count / samples;
            long total = 0;
            for (int i = 0; i < samples; i++)
            {
                RowInterface row = rows[(int)(i * step)];
                if (row == null) continue;
                foreach (ColumnInterface column in columns)
                {
                    string value = row.Raw(column.Index);
                    total += (value == null ? 0 : Encoding.UTF8.GetByteCount(value)) + 1;
                }
            }
            return total / samples;
        }
    
        /// <summary>A statement of a commit that writes rows: the item it writes to and its rows.</summary>
        public sealed class PendingRowCommand
        {
            public PendingRowCommand(SQLItem item, List<RowInterface> rows)
            {
                Item = item;
                Rows = rows;
            }

            public SQLItem Item { get; }
            public List<RowInterface> Rows { get; }
        }

        public static List<string> GenerateSQL(DatabaseService databaseSv)
        {
            return GenerateSQL(databaseSv, out _, out _);
        }

        /// <summary>
        /// The statements that commit the session's pending changes, in the order they run:
        /// dropped items first, then new items (with their rows), then the edits of the other
        /// items (truncate, definition, structure, comment, foreign keys, triggers, checks), their
        /// row changes, the clone and last the rename: the drivers name the item by its stored
        /// name in all but the rename, so they run while it still has that name. Row updates and
        /// deletes go one row a statement: those statements
        /// are listed in <paramref name="singleRowQueries"/>, as each must touch one row, and
        /// every row statement's index maps to its rows in <paramref name="rowCommands"/>.
        /// </summary>
        public static List<string> GenerateSQL(DatabaseService databaseSv, out HashSet<string> singleRowQueries, out Dictionary<int, PendingRowCommand> rowCommands)
        {
            var queries = new List<string>();
            singleRowQueries = new HashSet<string>();
            rowCommands = new Dictionary<int, PendingRowCommand>();
            var database = databaseSv?.database;
            if (database == null) return queries;

            var items = SessionItems(databaseSv).ToList();
            foreach (SQLItem item in items.Where(item => item.WillDelete && !item.WillInsert))
            {
                Add(queries, database.DeleteItemQuery(item, false));
            }
            foreach (SQLItem item in items.Where(item => item.WillInsert && !item.WillDelete))
            {
                Add(queries, database.InsertItemQuery(item));
                AddRowQueries(database, item, queries, singleRowQueries, rowCommands);
            }
            foreach (SQLItem item in items.Where(item => !item.WillInsert && !item.WillDelete))
            {
                if (item.WillTruncate)
                {
                    Add(queries, database.TruncateItemQuery(item));
                }
                if (item.EditedCreationStatement != null && item.EditedCreationStatement != item.CreationStatement)
                {
                    string type = (item.Type ?? "").ToLowerInvariant();
                    if (type == "view" || type == "materializedview")
                    {
                        Add(queries, database.AlterTableUpdateViewQuery(item));
                    }
                    else if (type == "function" || type == "procedure")
                    {
                        Add(queries, database.AlterTableUpdateFunctionQuery(item));
                    }
                }
                Add(queries, database.AlterItemQuery(item));
                if (database.AllowCommentOnTable && item.EditedComment != null && item.EditedComment != (item.Comment ?? ""))
                {
                    Add(queries, database.AlterTableCommentOnTableQuery(item));
                }
                foreach (SQLForeignKey key in item.ForeignKeys)
                {
                    if (key.WillInsert)
                    {
                        Add(queries, database.AlterTableInsertConstraint(key));
                    }
                    else if (key.WillDelete)
                    {
                        Add(queries, database.AlterTableDeleteContraint(key));
                    }
                    else if (key.EditedForeignKey != null)
                    {
                        Add(queries, database.AlterTableDeleteContraint(key));
                        Add(queries, database.AlterTableInsertConstraint(key.EditedForeignKey));
                    }
                }
                foreach (RowInterface row in item.WillInsertTriggers)
                {
                    Add(queries, database.AlterTableInsertTrigger(item, row));
                }
                foreach (RowInterface row in item.WillUpdateTriggers)
                {
                    Add(queries, database.AlterTableUpdateTrigger(item, row));
                }
                if (database is CheckInterface checks)
                {
                    // A changed check is dropped under its stored name and added as edited.
                    foreach (RowInterface row in item.WillUpdateChecks)
                    {
                        Add(queries, new[] { checks.AlterTableDeleteCheckQuery(item, row) });
                        if (!row.WillDelete) Add(queries, new[] { checks.AlterTableInsertCheckQuery(item, row) });
                    }
                    foreach (RowInterface row in item.WillInsertChecks)
                    {
                        Add(queries, new[] { checks.AlterTableInsertCheckQuery(item, row) });
                    }
                }
                AddRowQueries(database, item, queries, singleRowQueries, rowCommands);
                if (item.WillClone)
                {
                    Add(queries, database.CloneItemQuery(item));
                }
                if (item.EditedName != null && item.EditedName != item.Name)
                {
                    Add(queries, database.RenameItemQuery(item));
                }
            }
            return queries;
        }

        /// <summary>The statements of the session's pending row changes alone, as the commit writes them.</summary>
        public static List<string> GetRowChangeQueries(DatabaseService databaseSv)
        {
            var queries = new List<string>();
            var database = databaseSv?.database;
            if (database == null) return queries;
            foreach (SQLItem item in SessionItems(databaseSv).Where(item => !item.WillDelete).ToList())
            {
                AddRowQueries(database, item, queries, new HashSet<string>(), new Dictionary<int, PendingRowCommand>());
            }
            return queries;
        }

        /// <summary>The item and row a commit statement writes, or null when no pending row change gives that statement.</summary>
        public static (SQLItem item, RowInterface row)? RowForStatement(string statement, DatabaseService databaseSv)
        {
            if (statement == null) return null;
            var queries = GenerateSQL(databaseSv, out _, out var rowCommands);
            foreach (var pair in rowCommands)
            {
                if (pair.Key < queries.Count && queries[pair.Key] == statement && pair.Value.Rows.Count > 0)
                {
                    return (pair.Value.Item, pair.Value.Rows[0]);
                }
            }
            return null;
        }

        private static void Add(List<string> queries, IEnumerable<string> statements)
        {
            if (statements == null) return;
            queries.AddRange(statements.Where(statement => !string.IsNullOrWhiteSpace(statement)));
        }

        private static void AddRowQueries(Drivers.SQL.Protocols.DatabaseInterface database, SQLItem item, List<string> queries,
            HashSet<string> singleRowQueries, Dictionary<int, PendingRowCommand> rowCommands)
        {
            foreach (RowInterface row in item.WillUpdateRows.ToList())
            {
                List<string> statements = row.WillDelete
                    ? database.DeleteRowQuery(item, new List<RowInterface> { row })
                    : row.IsModified() ? database.UpdateRowQuery(item, row) : null;
                AddRowStatements(statements, item, row, true, queries, singleRowQueries, rowCommands);
            }
            foreach (RowInterface row in item.WillInsertRows.ToList())
            {
                AddRowStatements(database.InsertRowQuery(item, row), item, row, false, queries, singleRowQueries, rowCommands);
            }
        }

        private static void AddRowStatements(List<string> statements, SQLItem item, RowInterface row, bool singleRow, List<string> queries,
            HashSet<string> singleRowQueries, Dictionary<int, PendingRowCommand> rowCommands)
        {
            if (statements == null) return;
            foreach (string statement in statements.Where(statement => !string.IsNullOrWhiteSpace(statement)))
            {
                rowCommands[queries.Count] = new PendingRowCommand(item, new List<RowInterface> { row });
                queries.Add(statement);
                if (singleRow) singleRowQueries.Add(statement);
            }
        }
    }
}
