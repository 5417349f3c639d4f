using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Shaping the structure and index results for the editors, and the WHERE condition of a
    /// keyword search.
    /// </summary>
    public static partial class DatabaseHelper
    {
        /// <summary>
        /// The drivers' structure queries return the column's name in the helper columns
        /// foreign_key, check and check_constraint. They are filled here from what the item knows:
        /// the foreign keys on the column, and its column check (definition and constraint name)
        /// when the checks were fetched. The constraint names are kept on the item, for the
        /// statements that change a column's check.
        /// </summary>
        public static void FormatStructureResult(DatabaseService databaseSv, SQLItem item, QueryResultInterface result)
        {
            if (item == null || result?.Rows == null) return;
            var columns = result.Columns ?? new List<ColumnInterface>();
            bool hasCheck = columns.Any(column => column.Name == "check");
            bool hasCheckConstraint = columns.Any(column => column.Name == "check_constraint");
            Dictionary<string, SQLCheck> checks = null;
            if (hasCheck || hasCheckConstraint)
            {
                checks = new Dictionary<string, SQLCheck>();
                if (databaseSv != null)
                {
                    foreach (SQLCheck check in databaseSv.KnownChecks(item))
                    {
                        // Only a check on one column belongs to that column's row.
                        if (check.Columns != null && check.Columns.Count == 1 && !checks.ContainsKey(check.Columns[0]))
                        {
                            checks[check.Columns[0]] = check;
                        }
                    }
                }
                item.CachedCheckConstraints = checks.ToDictionary(pair => pair.Key, pair => pair.Value.Name);
            }

            foreach (RowInterface row in result.Rows)
            {
                PreprocessForeignKey(databaseSv?.database ?? item.Database, item, row, columns);
                if (checks == null) continue;
                string name = row.Raw("column_name") ?? "";
                checks.TryGetValue(name, out SQLCheck columnCheck);
                if (hasCheck) row.Set(columnCheck?.Definition ?? "", "check");
                if (hasCheckConstraint) row.Set(columnCheck?.Name ?? "", "check_constraint");
            }
        }

        /// <summary>
        /// Sets a structure row's foreign_key cell to the keys on its column, as the key menu
        /// titles them (with the schema when the driver has schemas); keys being dropped are left
        /// out and edited keys show their edit.
        /// </summary>
        public static void PreprocessForeignKey(DatabaseInterface database, SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            if (item == null || row == null || columns == null || !columns.Any(column => column.Name == "foreign_key")) return;
            string name = row.Raw("column_name");
            string lastName = row.LastRaw("column_name");
            bool hasSchema = database?.HasSchema ?? false;
            var titles = item.ForeignKeys
                .Where(key => !key.WillDelete && ((name != null && key.Compare(name)) || (lastName != null && key.Compare(lastName))))
                .Select(key => key.EditedForeignKey ?? key)
                .Select(key => hasSchema ? key.GetFullTitle() : key.GetShortTitle())
                .Distinct()
                .ToList();
            row.Set(string.Join(", ", titles), "foreign_key");
        }

        /// <summary>
        /// The columns the structure editor shows and shapes new column rows on: the helper
        /// column holding the check's constraint name is left out, and so is the check column
        /// when the driver has no checks.
        /// </summary>
        public static List<ColumnInterface> GetStructureColumns(List<ColumnInterface> columns, SQLItem item)
        {
            bool checks = item?.Database != null && SQLCheck.Support(item.Database) != SQLCheckSupport.Unsupported;
            return (columns ?? new List<ColumnInterface>())
                .Where(column => column.Name != "check_constraint" && (checks || column.Name != "check"))
                .ToList();
        }

        /// <summary>
        /// MySQL and MariaDB index on a prefix of a column (index_length, from sub_part): the
        /// prefix is written into the row's column name as name(length), as the index is
        /// declared, before the rows of one index are merged.
        /// </summary>
        public static void ApplyMySQLIndexPrefixes(DatabaseInterface database, List<RowInterface> rows)
        {
            if (database == null || rows == null) return;
            var driver = database.Driver();
            if (driver != SQLDriver.MySQL && driver != SQLDriver.MariaDB) return;
            foreach (RowInterface row in rows)
            {
                string length = row.Raw("index_length");
                string column = row.Raw("column_name");
                if (column == null || string.IsNullOrWhiteSpace(length) || !int.TryParse(length.Trim(), out int prefix) || prefix <= 0) continue;
                row.Set(column + "(" + prefix + ")", "column_name");
            }
        }

        /// <summary>
        /// The WHERE condition (without WHERE) that finds <paramref name="keyword"/> by
        /// <paramref name="formula"/>, one of the driver's filter operators, in one column or, for
        /// "Any column", in any of <paramref name="columns"/>. Names are quoted and values escaped
        /// by the driver; text matching casts the column to text where the server needs it.
        /// </summary>
        public static string GetFilterCondition(DatabaseInterface database, string keyword, string column, string formula, List<ColumnInterface> columns)
        {
            if (database == null) return "";
            // Elasticsearch filters are query DSL and DynamoDB filters Scan request JSON, written by their drivers.
            if (database is MelsaVel.Source.Drivers.ElasticSearch.ESDatabase)
                return MelsaVel.Source.Drivers.ElasticSearch.ESDatabase.GetFilterCondition(keyword, column, formula, columns) ?? "";
            if (database is MelsaVel.Source.Drivers.DynamoDB.DNDatabase)
                return column == "Any column" ? MelsaVel.Source.Drivers.DynamoDB.DNDatabase.AnyColumnFilterCondition(columns ?? new List<ColumnInterface>(), formula ?? "=", keyword ?? "")
                    : MelsaVel.Source.Drivers.DynamoDB.DNDatabase.FilterCondition(column, columns?.FirstOrDefault(c => c.Name == column), formula ?? "=", keyword ?? "");
            var names = column == "Any column"
                ? (columns ?? new List<ColumnInterface>()).Select(c => c.Name).ToList()
                : new List<string> { column };
            var conditions = names.Where(name => !string.IsNullOrEmpty(name))
                .Select(name => ColumnCondition(database, database.AddQuote(name), keyword ?? "", formula ?? "="))
                .Where(condition => condition.Length > 0)
                .ToList();
            if (conditions.Count == 0) return "";
            return conditions.Count == 1 ? conditions[0] : "(" + string.Join(" OR ", conditions) + ")";
        }

        private static string ColumnCondition(DatabaseInterface database, string quotedColumn, string keyword, string formula)
        {
            var driver = database.Driver();
            string Literal(string value) => "'" + database.Escape(value) + "'";
            string AsText()
            {
                switch (driver)
                {
                    case SQLDriver.PostgreSQL:
                    case SQLDriver.Greenplum:
                    case SQLDriver.Cockroach:
                    case SQLDriver.Redshift:
                    case SQLDriver.Vertica:
                        return quotedColumn + "::text";
                    case SQLDriver.MicrosoftSQLServer:
                        return "CAST(" + quotedColumn + " AS NVARCHAR(MAX))";
                    case SQLDriver.Oracle:
                        return "TO_CHAR(" + quotedColumn + ")";
                    case SQLDriver.ClickHouse:
                        return "toString(" + quotedColumn + ")";
                    case SQLDriver.Snowflake:
                    case SQLDriver.BigQuery:
                    case SQLDriver.Athena:
                    case SQLDriver.DuckDB:
                        return "CAST(" + quotedColumn + " AS VARCHAR)";
                    default:
                        return quotedColumn;
                }
            }
            string Like(string pattern, bool not, bool caseInsensitive)
            {
                string op = not ? " NOT LIKE " : " LIKE ";
                return caseInsensitive
                    ? "LOWER(" + AsText() + ")" + op + "LOWER(" + Literal(pattern) + ")"
                    : AsText() + op + Literal(pattern);
            }
            List<string> List() => keyword.Split(',').Select(value => value.Trim()).Where(value => value.Length > 0).Select(Literal).ToList();

            switch (formula)
            {
                case "IS NULL":
                case "IS NOT NULL":
                    return quotedColumn + " " + formula;
                case "IN":
                case "NOT IN":
                    var list = List();
                    return list.Count == 0 ? "" : AsText() + " " + formula + " (" + string.Join(", ", list) + ")";
                case "BETWEEN":
                case "NOT BETWEEN":
                    var bounds = List();
                    return bounds.Count < 2 ? "" : AsText() + " " + formula + " " + bounds[0] + " AND " + bounds[1];
                case "LIKE":
                case "NOT LIKE":
                    return AsText() + " " + formula + " " + Literal(keyword);
                case "ILIKE":
                case "NOT ILIKE":
                    return Like(keyword, formula.StartsWith("NOT"), true);
                case "Contains": return Like("%" + keyword + "%", false, false);
                case "Not contains": return Like("%" + keyword + "%", true, false);
                case "Contains - Case insensitive": return Like("%" + keyword + "%", false, true);
                case "Not contains - Case insensitive": return Like("%" + keyword + "%", true, true);
                case "Has prefix": return Like(keyword + "%", false, false);
                case "Has suffix": return Like("%" + keyword, false, false);
                case "Has prefix - Case insensitive": return Like(keyword + "%", false, true);
                case "Has suffix - Case insensitive": return Like("%" + keyword, false, true);
                case "=":
                case "<>":
                    return AsText() + " " + formula + " " + Literal(keyword);
                case "<":
                case ">":
                case "<=":
                case ">=":
                    // An order compares the values themselves, not their text.
                    return quotedColumn + " " + formula + " " + Literal(keyword);
                default:
                    return AsText() + " = " + Literal(keyword);
            }
        }
    }
}
