/*
 * Reads the CHECK constraints of one table from each database's catalog and turns the rows into
 * SQLCheck objects, with one static method per database. Most readers run a catalog query with
 * schema and table names built into the SQL through the quoting helpers. Readers whose catalog
 * gives no column list fetch the table's columns with a second query and let SQLCheck.ColumnsIn
 * infer them from the definition. SQLite and ClickHouse instead read the table's CREATE text and
 * hand it to SQLCheck.Parse. For MySQL and MariaDB the file also gauges server support, builds the
 * add and drop statements, and offers a deferred two-statement form whose callbacks must run in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>Per-driver catalog queries for CHECK constraints.</summary>
    internal static class SQLCheckQueries
    {
        /// <summary>
        /// Wraps a value in single quotes and doubles any embedded quote, so O'Brien becomes
        /// 'O''Brien'; null gives ''.
        /// </summary>
        public static string Literal(string value) => "'" + (value ?? "").Replace("'", "''") + "'";

        /// <summary>
        /// Like Literal, but first doubles backslashes, because MySQL treats backslash as an escape
        /// inside string literals.
        /// </summary>
        public static string MySQLLiteral(string value) => "'" + (value ?? "").Replace(@"\", @"\\").Replace("'", "''") + "'";

        /// <summary>
        /// Brackets an identifier and doubles any closing bracket inside it, so a]b becomes [a]]b];
        /// unlike the literal helpers it does not accept null.
        /// </summary>
        public static string Bracket(string value) => "[" + value.Replace("]", "]]") + "]";

        /// <summary>
        /// Collects one column from every row, dropping nulls.
        /// </summary>
        static List<string> Values(QueryResultInterface result, string name) =>
            result.Rows.Select(row => row.Raw(name)).Where(value => value != null).Select(value => value).ToList();

        /// <summary>
        /// The regclass cast resolves the quoted schema.table to the table's oid; the subquery
        /// turns conkey into a JSON array of column names in attnum order, which SQLCheck.Names
        /// parses. Rows without a name are skipped and no check is flagged as column-level.
        /// </summary>
        public static List<SQLCheck> PostgreSQL(ConnectionInterface connection, SQLItem item)
        {
            string target = "(quote_ident(" + Literal(item.Schema) + ")||'.'||quote_ident(" + Literal(item.Name) + "))::regclass";
            string query = "SELECT c.conname AS check_name,pg_get_constraintdef(c.oid) AS definition,(SELECT array_to_json(array_agg(a.attname ORDER BY a.attnum))::text FROM pg_attribute a WHERE a.attrelid=c.conrelid AND a.attnum=ANY(c.conkey)) AS column_names FROM pg_constraint c WHERE c.contype='c' AND c.conrelid=" + target + " ORDER BY c.conname;";
            QueryResultInterface result = connection.Execute(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));
            List<SQLCheck> checks = new List<SQLCheck>();
            foreach (RowInterface row in result.Rows)
            {
                string name = row.Raw("check_name");
                if (name != null) checks.Add(new SQLCheck(name, SQLCheck.Names(row.Raw("column_names")), row.Raw("definition") ?? "", false));
            }
            return checks;
        }

        /// <summary>
        /// The column list is fetched only when at least one check exists; the columns of each
        /// check are then inferred from its predicate text.
        /// </summary>
        public static List<SQLCheck> Vertica(ConnectionInterface connection, SQLItem item)
        {
            string schema = Literal(item.Schema);
            string table = Literal(item.Name);
            string query = "SELECT tc.constraint_name AS check_name,tc.predicate AS definition FROM v_catalog.table_constraints tc JOIN v_catalog.tables t ON t.table_id=tc.table_id WHERE tc.constraint_type='c' AND t.table_schema=" + schema + " AND t.table_name=" + table + " ORDER BY tc.constraint_name;";
            QueryResultInterface result = connection.Execute(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));
            if (result.Rows.Count == 0) return new List<SQLCheck>();
            string columnQuery = "SELECT column_name FROM v_catalog.columns WHERE table_schema=" + schema + " AND table_name=" + table + " ORDER BY ordinal_position;";
            List<string> columns = Values(connection.Execute(new QueryParams(columnQuery, QueryType.Data, "", null, QuerySyntax.Command)), "column_name");
            List<SQLCheck> checks = new List<SQLCheck>();
            foreach (RowInterface row in result.Rows)
            {
                string name = row.Raw("check_name");
                if (name == null) continue;
                string definition = row.Raw("definition") ?? "";
                checks.Add(new SQLCheck(name, SQLCheck.ColumnsIn(definition, columns), definition, false));
            }
            return checks;
        }

        /// <summary>
        /// Expects a version string of the form product and version separated by a space, such as
        /// MariaDB 10.3.5. If either part is missing or empty, the result is Editable.
        /// </summary>
        public static SQLCheckSupport MySQLSupport(string version)
        {
            string[] parts = (version ?? "").Split(' ');
            if (parts.Length < 2 || parts[0].Length == 0 || parts[1].Length == 0)
                return SQLCheckSupport.Editable;
            // Each dotted part keeps only its leading digits, or becomes 0 if there are none, so
            // 8.0.15-log becomes 8, 0, 15.
            List<int> actual = parts[1].Split('.').Select(part => int.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), out int value) ? value : 0).ToList();
            // Any product other than MariaDB is compared against 8.0.16. So MySQL 8.0.15 gives
            // Unsupported, and MySQL 8.0.16 gives Editable.
            int[] minimum = parts[0] == "MariaDB" ? new[] { 10, 2, 1 } : new[] { 8, 0, 16 };
            return Precedes(actual, minimum) ? SQLCheckSupport.Unsupported : SQLCheckSupport.Editable;
        }

        /// <summary>
        /// Lexicographic comparison: the first differing part decides. When one list is a prefix of
        /// the other, the shorter one precedes, so 10.2 precedes 10.2.1.
        /// </summary>
        static bool Precedes(List<int> left, int[] right)
        {
            for (int index = 0; index < Math.Min(left.Count, right.Length); index++)
                if (left[index] != right[index]) return left[index] < right[index];
            return left.Count < right.Length;
        }

        static bool IsMariaDB(string version) => (version ?? "").StartsWith("MariaDB", StringComparison.Ordinal);

        /// <summary>
        /// For MariaDB the first query also asks for LEVEL. If it fails with a nonzero status, it
        /// is retried without that column, and column-level detection then falls back to name
        /// matching in MySQLChecks.
        /// </summary>
        public static List<SQLCheck> MySQL(ConnectionInterface connection, SQLItem item, string version)
        {
            bool isMariaDB = IsMariaDB(version);
            QueryResultInterface result = connection.Execute(new QueryParams(MySQLChecksQuery(item, version), QueryType.Data, "", null, QuerySyntax.Command));
            if (isMariaDB && result.Status != 0) result = connection.Execute(new QueryParams(MariaDBChecksQuery(item), QueryType.Data, "", null, QuerySyntax.Command));
            if (result.Rows.Count == 0) return new List<SQLCheck>();
            QueryResultInterface columnsResult = connection.Execute(new QueryParams(MySQLColumnsQuery(item), QueryType.Data, "", null, QuerySyntax.Command));
            return MySQLChecks(result, Values(columnsResult, "column_name"), isMariaDB);
        }

        /// <summary>
        /// Returns two statements for a batch runner. The first callback only stores the checks
        /// result, and the second builds the checks once the column list arrives. They must
        /// therefore run in list order, or the checks look empty.
        /// </summary>
        public static List<ItemMetaDataStatement> MySQLStatements(SQLItem item, string version, Action<List<SQLCheck>> loaded)
        {
            QueryResultInterface result = null;
            return new List<ItemMetaDataStatement>
            {
                new ItemMetaDataStatement(MySQLChecksQuery(item, version), checks => result = checks),
                new ItemMetaDataStatement(MySQLColumnsQuery(item), columns =>
                {
                    if (result == null || result.Rows.Count == 0) loaded(new List<SQLCheck>());
                    else loaded(MySQLChecks(result, Values(columns, "column_name"), IsMariaDB(version)));
                })
            };
        }

        static string MySQLChecksQuery(SQLItem item, string version)
        {
            // Derives the MariaDB query by text replacement, so the replaced fragment must stay
            // spelled exactly as in MariaDBChecksQuery.
            if (IsMariaDB(version)) return MariaDBChecksQuery(item).Replace("CHECK_CLAUSE AS definition", "CHECK_CLAUSE AS definition,LEVEL AS level");
            string schema = MySQLLiteral(item.Schema);
            string table = MySQLLiteral(item.Name);
            return "SELECT tc.CONSTRAINT_NAME AS check_name,cc.CHECK_CLAUSE AS definition FROM information_schema.TABLE_CONSTRAINTS tc JOIN information_schema.CHECK_CONSTRAINTS cc ON cc.CONSTRAINT_SCHEMA=tc.CONSTRAINT_SCHEMA AND cc.CONSTRAINT_NAME=tc.CONSTRAINT_NAME WHERE tc.CONSTRAINT_TYPE='CHECK' AND tc.TABLE_SCHEMA=" + schema + " AND tc.TABLE_NAME=" + table + " ORDER BY tc.CONSTRAINT_NAME;";
        }

        static string MariaDBChecksQuery(SQLItem item)
        {
            string schema = MySQLLiteral(item.Schema);
            string table = MySQLLiteral(item.Name);
            // Reads CHECK_CONSTRAINTS alone, without the join to TABLE_CONSTRAINTS that the MySQL
            // query uses.
            return "SELECT CONSTRAINT_NAME AS check_name,CHECK_CLAUSE AS definition FROM information_schema.CHECK_CONSTRAINTS WHERE CONSTRAINT_SCHEMA=" + schema + " AND TABLE_NAME=" + table + " ORDER BY CONSTRAINT_NAME;";
        }

        static string MySQLColumnsQuery(SQLItem item)
        {
            string schema = MySQLLiteral(item.Schema);
            string table = MySQLLiteral(item.Name);
            return "SELECT COLUMN_NAME AS column_name FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=" + schema + " AND TABLE_NAME=" + table + " ORDER BY ORDINAL_POSITION;";
        }

        static List<SQLCheck> MySQLChecks(QueryResultInterface result, List<string> columns, bool isMariaDB)
        {
            List<SQLCheck> checks = new List<SQLCheck>();
            foreach (RowInterface row in result.Rows)
            {
                string name = row.Raw("check_name");
                if (name == null) continue;
                // Turns backslash-escaped quotes in the stored clause back into plain quotes.
                string definition = (row.Raw("definition") ?? "").Replace(@"\'", "'");
                bool isColumn = false;
                if (isMariaDB)
                {
                    string level = row.Raw("level");
                    // Uses LEVEL when the row has it. Otherwise a check counts as column-level
                    // when its name equals one of the table's column names. For MySQL, isColumn
                    // stays false.
                    isColumn = level != null ? level == "Column" : columns.Contains(name);
                }
                checks.Add(new SQLCheck(name, SQLCheck.ColumnsIn(definition, columns), definition, isColumn));
            }
            return checks;
        }

        /// <summary>
        /// Passes an empty string as the last argument, where ClickHouseInsert passes the table
        /// name with _check appended.
        /// </summary>
        public static string MySQLInsert(RowInterface row, string table) =>
            SQLCheck.AddQuery(row, table, DatabaseUtils.AddBacktickQuote, "");

        public static string MySQLDelete(RowInterface row, string table, string version)
        {
            // MariaDB drops the check with DROP CONSTRAINT, while MySQL uses DROP CHECK.
            string keyword = IsMariaDB(version) ? "CONSTRAINT" : "CHECK";
            return SQLCheck.DropQuery(row, table, DatabaseUtils.AddBacktickQuote, keyword);
        }

        public static List<SQLCheck> SQLServer(ConnectionInterface connection, SQLItem item)
        {
            // The same filter, on aliases o and s, is reused by both queries below, so each must
            // join sys.objects as o and sys.schemas as s.
            string where = "WHERE o.name=" + Literal(item.Name) + " AND s.name=" + Literal(item.Schema);
            // The LEFT JOIN matches a column only when parent_column_id names one. Table-level
            // checks therefore come back with a null column_name.
            string query = "SELECT cc.name AS check_name,cc.definition AS definition,c.name AS column_name FROM sys.check_constraints cc JOIN sys.objects o ON o.object_id=cc.parent_object_id JOIN sys.schemas s ON s.schema_id=o.schema_id LEFT JOIN sys.columns c ON c.object_id=cc.parent_object_id AND c.column_id=cc.parent_column_id " + where + " ORDER BY cc.name;";
            QueryResultInterface result = connection.Execute(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));
            if (result.Rows.Count == 0) return new List<SQLCheck>();
            string columnQuery = "SELECT c.name AS column_name FROM sys.columns c JOIN sys.objects o ON o.object_id=c.object_id JOIN sys.schemas s ON s.schema_id=o.schema_id " + where + " ORDER BY c.column_id;";
            List<string> columns = Values(connection.Execute(new QueryParams(columnQuery, QueryType.Data, "", null, QuerySyntax.Command)), "column_name");
            List<SQLCheck> checks = new List<SQLCheck>();
            foreach (RowInterface row in result.Rows)
            {
                string name = row.Raw("check_name");
                if (name == null) continue;
                string definition = row.Raw("definition") ?? "";
                string column = row.Raw("column_name");
                // A column-level check gets exactly its own column. A table-level check gets the
                // columns inferred from its definition.
                checks.Add(column != null ? new SQLCheck(name, new List<string> { column }, definition, false) : new SQLCheck(name, SQLCheck.ColumnsIn(definition, columns), definition, false));
            }
            return checks;
        }

        public static List<SQLCheck> SQLite(ConnectionInterface connection, SQLItem item)
        {
            // Filters on table name only, with no schema, and parses the stored CREATE TABLE text.
            // If no table row is found, the result is an empty list.
            string query = "SELECT sql AS create_statement FROM sqlite_master WHERE type='table' AND name=" + Literal(item.Name) + ";";
            RowInterface row = connection.Execute(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command)).Rows.FirstOrDefault();
            string create = row?.Raw("create_statement");
            return create == null ? new List<SQLCheck>() : SQLCheck.Parse(create);
        }

        public static List<SQLCheck> DuckDB(ConnectionInterface connection, SQLItem item)
        {
            string where = "schema_name=" + Literal(item.Schema) + " AND table_name=" + Literal(item.Name);
            string query = "SELECT constraint_name AS check_name,expression AS definition,to_json(constraint_column_names)::VARCHAR AS column_names FROM duckdb_constraints() WHERE constraint_type='CHECK' AND " + where + " ORDER BY constraint_index;";
            // Unlike the other readers, a row with a null name is kept with an empty name rather
            // than skipped. Checks come back in constraint_index order.
            return connection.Execute(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command)).Rows.Select(row => new SQLCheck(row.Raw("check_name") ?? "", SQLCheck.Names(row.Raw("column_names")), row.Raw("definition") ?? "", false)).ToList();
        }

        public static List<SQLCheck> ClickHouse(ConnectionInterface connection, SQLItem item)
        {
            // The schema is matched against ClickHouse's database column, and the checks are
            // parsed from the stored CREATE query text.
            string query = "SELECT create_table_query AS create_statement FROM system.tables WHERE database=" + Literal(item.Schema) + " AND name=" + Literal(item.Name);
            RowInterface row = connection.Execute(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command)).Rows.FirstOrDefault();
            string create = row?.Raw("create_statement");
            return create == null ? new List<SQLCheck>() : SQLCheck.Parse(create);
        }

        public static string ClickHouseInsert(RowInterface row, SQLItem item, string table) =>
            SQLCheck.AddQuery(row, table, DatabaseUtils.AddDoubleQuote, item.Name + "_check");
    }
}
