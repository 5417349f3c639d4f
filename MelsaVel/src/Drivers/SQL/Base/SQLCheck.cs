using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    sealed class RowCountExceededResult: QueryResultInterface
    {
        public RowCountExceededResult(QueryParams query, int recordsAffected)
        {
            this.Query = query;
            this.RecordsAffected = recordsAffected;
        }

        public QueryParams Query { get; }
        public int Status => 1;
        public int RecordsAffected { get; }
        public string Title => Localizer.Localized("Row_count_exceeded_title");
        /// <summary>
        /// RecordsAffected is placed into the localized message's format placeholder.
        /// </summary>
        public string Reason => string.Format(Localizer.Localized("Row_count_exceeded_message"), this.RecordsAffected);
        public string Message => this.Title + ". " + this.Reason + "\n\n" + this.Query.Raw;
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }
        public string EstimateTime() => "";
    }
    
    class SQLDefinedType
    {
        public string type = "";
        public string table = "";
        public string oid = "";
    }
    
    ///<summary>One SQL statement whose result feeds one piece of an item's metadata.</summary>
    public sealed class ItemMetaDataStatement
    {
        public ItemMetaDataStatement(string query, Action<QueryResultInterface> apply)
        {
            this.Query = query;
            this.Apply = apply;
        }

        ///<summary>The statement to run.</summary>
        public string Query { get; }
        ///<summary>Called with the statement's result, when it succeeds.</summary>
        public Action<QueryResultInterface> Apply { get; }
    }

    ///<summary>
    ///Runs a set of metadata statements — possibly from several loaders — in one round trip, when
    ///the connection allows it. A failed round trip fails everything, so the caller can fall back
    ///to running each loader on its own.
    ///</summary>
    public static class ItemMetaDataBatch
    {
        ///<summary>The number of statements to run together in one batch.</summary>
        public const int ChunkSize = 50;

        ///<summary>
        ///Runs the statements and applies each result. Returns false when batching isn't possible
        ///or failed; `query` still comes back on failure, so the caller can raise it. Duplicate
        ///statements run once, their result handed to each caller.
        ///</summary>
        public static bool Run(MultipleStatementsInterface connection, List<ItemMetaDataStatement> statements, out QueryParams query)
        {
            var queries = new List<QueryParams>();
            var indices = new Dictionary<string, int>();
            foreach(var statement in statements)
            {
                // Duplicates are matched by exact text, so two statements that differ only in
                // spacing or case still run separately.
                if(indices.ContainsKey(statement.Query)) continue;
                indices[statement.Query] = queries.Count;
                queries.Add(new QueryParams(statement.Query, QueryType.Data, "", null, QuerySyntax.Command));
            }
            query = Joined(queries);
            // `query` is set before this return, so an empty batch still hands back a statement,
            // made of an empty string.
            if(queries.Count == 0) return true;

            var results = connection.ExecuteMultiple(queries);
            // A short result list or any nonzero status fails the whole batch before any Apply
            // runs, so no loader sees a partial set of results.
            if(results.Count != queries.Count || results.Any(result => result.Status != 0))
            {
                return false;
            }

            foreach(var statement in statements)
            {
                // Each statement reads its result through the index of the first identical query,
                // so duplicates get the same result object and every Apply runs even when its
                // query was not sent twice.
                statement.Apply(results[indices[statement.Query]]);
            }
            return true;
        }

        ///<summary>The same statements ExecuteMultiple runs, so a failure shows the right SQL.</summary>
        public static QueryParams Joined(List<QueryParams> queries)
        {
            var statements = queries.Select(query => {
                var raw = query.Raw.Trim();
                // The semicolon goes on only when missing, so "SELECT 1;" and "SELECT 1" both
                // become "SELECT 1;" and never end in ";;".
                return raw.EndsWith(";", StringComparison.Ordinal) ? raw : raw + ";";
            });
            return new QueryParams(string.Join("\n", statements), QueryType.Data, "", null, QuerySyntax.Command);
        }
    }

    public static class SQLForeignKeyListExtensions
    {
        public static bool Compare(this List<SQLForeignKey> lhs, List<SQLForeignKey> rhs)
        {
            // A null list counts as empty, so null and an empty list are equal; otherwise the keys
            // are compared in order, each by SQLForeignKey.Equals.
            if (lhs == null && rhs == null) return true;

            var lhsCount = lhs?.Count ?? 0;
            var rhsCount = rhs?.Count ?? 0;
            return lhsCount == rhsCount && (lhsCount == 0 || lhs.SequenceEqual(rhs));
        }
    }

    ///<summary>A check row that also carries whether the check is read-only.</summary>
    public sealed class CheckRowData : RowData
    {
        public CheckRowData(Dictionary<int, FieldDataInterface> fields, Dictionary<int, ColumnInterface> columns)
            : base(fields, columns)
        {
        }

        ///<summary>Set for a check that can't be changed on its own.</summary>
        public bool IsReadOnly { get; set; }
    }

    ///<summary>Synthesizes the metadata result whose rows are one database's checks.</summary>
    public sealed class CheckQueryResult : QueryResultInterface
    {
        public int Status { get; set; }
        public int RecordsAffected => 0;
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public string EstimateTime() => "";
        public string Message { get; set; } = "";
        public List<RowInterface> Rows { get; set; } = new List<RowInterface>();
        public List<ColumnInterface> Columns { get; set; } = new List<ColumnInterface>();
    }

    ///<summary>One table-level CHECK.</summary>
    public sealed class SQLCheck
    {
        public SQLCheck(string name, List<string> columns, string definition, bool isReadOnly = false)
        {
            Name = name;
            Columns = columns;
            // The definition is normalized here, so Definition never keeps a leading CHECK, a
            // trailing NOT VALID or enclosing outer parentheses.
            Definition = SQLCheck.Condition(definition);
            IsReadOnly = isReadOnly;
        }

        public readonly static string[] ColumnNames = {"check_name", "column_name", "definition"};

        ///<summary>The constraint's name, or "" when it was left unnamed.</summary>
        public string Name { get; }
        ///<summary>The columns it applies to, in position order. One entry for a column-level check.</summary>
        public List<string> Columns { get; }
        ///<summary>The condition alone, without the CHECK keyword.</summary>
        public string Definition { get; }
        ///<summary>Whether the check can't be changed on its own.</summary>
        public bool IsReadOnly { get; }

        public static SQLCheckSupport Support(DatabaseInterface database)
        {
            var fixed_ = database as CheckInterface;
            // A database that does not implement CheckInterface is reported as Unsupported.
            return fixed_ == null ? SQLCheckSupport.Unsupported : fixed_.CheckSupport;
        }

        ///<summary>Treats the checks as rows: Structure shows the rows this returns unchanged.</summary>
        public static CheckQueryResult Rows(List<SQLCheck> checks)
        {
            var columns = new List<ColumnInterface>();
            for(var index = 0; index < ColumnNames.Length; index++)
            {
                columns.Add(new ColumnData(ColumnNames[index], index, -1, -1, 0, DataType.PG_text, "", "",
                    "", ""));
            }

            var rows = new List<RowInterface>();
            foreach(var check in checks)
            {
                var fields = new Dictionary<int, FieldDataInterface>();
                var byIndex = new Dictionary<int, ColumnInterface>();
                foreach(var column in columns)
                {
                    // Each row gets its own FieldData objects, so setting a value in one row never
                    // changes another.
                    fields[column.Index] = new FieldData();
                    byIndex[column.Index] = column;
                }
                // IsReadOnly travels on the row type itself, so IsReadOnlyRow can read it from any
                // RowInterface later.
                var row = new CheckRowData(fields, byIndex) { IsReadOnly = check.IsReadOnly };
                row.Set(check.Name, "check_name");
                row.Set(String.Join(", ", check.Columns), "column_name");
                row.Set(check.Definition, "definition");
                rows.Add(row);
            }
            return new CheckQueryResult { Status = 0, Columns = columns, Rows = rows };
        }

        ///<summary>Whether a row is a check the structure editor may not change.</summary>
        public static bool IsReadOnlyRow(RowInterface row)
        {
            var check = row as CheckRowData;
            return check != null && check.IsReadOnly;
        }

        ///<summary>
        ///The check for a column clause, read from the row's "check" value:
        ///"price > 0" is " CHECK (price > 0)", and an empty value is "".
        ///</summary>
        public static string ColumnClause(RowInterface row)
        {
            var definition = row.LastRaw("check")?.Trim() ?? "";
            // The value is only trimmed, so "(a > 0)" becomes " CHECK ((a > 0))" with doubled
            // parentheses.
            return definition.Length == 0 ? "" : " CHECK (" + definition + ")";
        }

        ///<summary>
        ///Just the condition, with the CHECK keyword and the outer parentheses that most of the
        ///databases wrap it in stripped off, so what's shown is what's meant to be written.
        ///</summary>
        public static string Condition(string text)
        {
            var condition = (text ?? "").Trim();

            // A leading CHECK keyword comes off
            if(condition.ToUpperInvariant().StartsWith("CHECK", StringComparison.Ordinal))
            {
                var rest = condition.Substring(5);
                // The character after CHECK must be "(" or a space, so a condition that starts
                // with a word like "CHECKED" keeps its text.
                if(rest.Length > 0 && (rest[0] == '(' || rest[0] == ' '))
                {
                    condition = rest.Trim();
                }
            }

            // A trailing NOT VALID comes off as well
            if(condition.ToUpperInvariant().EndsWith(" NOT VALID", StringComparison.Ordinal))
            {
                // " NOT VALID" is ten characters, so the cut removes exactly that suffix; for
                // example "(a > 0) NOT VALID" becomes "(a > 0)".
                condition = condition.Substring(0, condition.Length - 10).Trim();
            }

            // Outer parentheses that enclose the whole condition come off
            while(condition.StartsWith("(", StringComparison.Ordinal) &&
                condition.EndsWith(")", StringComparison.Ordinal) &&
                SQLCheck.ClosesAtEnd(condition))
            {
                condition = condition.Substring(1, condition.Length - 2).Trim();
            }
            return condition;
        }

        ///<summary>
        ///The statement that adds a table-level one (named when the name column says so):
        ///"ALTER TABLE <table> ADD CONSTRAINT <name> CHECK (<definition>)".
        ///</summary>
        public static string AddQuery(RowInterface row, string table, Func<string, string> quote,
            string defaultName = "")
        {
            var condition = row.LastRaw("definition")?.Trim() ?? "";
            // An empty condition gives "" so the caller can skip the row instead of running an
            // empty CHECK.
            if(condition.Length == 0) return "";
            var name = row.LastRaw("check_name")?.Trim() ?? "";
            // A blank name in the row falls back to `defaultName`; only when both are empty does
            // the statement leave the name to the database.
            if(name.Length == 0) name = defaultName;
            if(name.Length == 0)
            {
                // The database picks the name
                return "ALTER TABLE " + table + " ADD CHECK (" + condition + ");";
            }
            return "ALTER TABLE " + table + " ADD CONSTRAINT " + quote(name) + " CHECK (" +
                condition + ");";
        }

        ///<summary>
        ///The statement that drops a table-level one, when its name is known.
        ///The keyword after DROP defaults to CONSTRAINT.
        ///</summary>
        public static string DropQuery(RowInterface row, string table, Func<string, string> quote,
            string keyword = "CONSTRAINT")
        {
            var name = row.Raw("check_name");
            // Without a name there is nothing to drop, so an unnamed check gives "" and no
            // statement.
            if(string.IsNullOrEmpty(name)) return "";
            return "ALTER TABLE " + table + " DROP " + keyword + " " + quote(name) + ";";
        }

        ///<summary>
        ///Reads the names out of a JSON array of strings. Anything that isn't exactly that (a null,
        ///invalid JSON, an element that isn't a string) is an empty list, never a wrong one.
        ///</summary>
        public static List<string> Names(string json)
        {
            if(String.IsNullOrWhiteSpace(json)) return new List<string>();
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch(System.Text.Json.JsonException)
            {
                return new List<string>();
            }
            using(document)
            {
                if(document.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return new List<string>();
                }
                var names = new List<string>();
                foreach(var element in document.RootElement.EnumerateArray())
                {
                    if(element.ValueKind != JsonValueKind.String)
                    {
                        return new List<string>();
                    }
                    // Names is all-or-nothing: a single element that is not a string empties the
                    // whole result.
                    names.Add(element.GetString() ?? "");
                }
                return names;
            }
        }

        ///<summary>Columns named in the definition, in the order of the given list.</summary>
        public static List<string> ColumnsIn(string definition, List<string> columns)
        {
            // A check doesn't record which columns it reads, so ask the definition
            var quoted = new HashSet<string>(StringComparer.Ordinal);
            var bare = new HashSet<string>(StringComparer.Ordinal);

            // Every name the definition mentions, once. A name between quotes is recorded as
            // written; a word is recorded lowercased. Each column then matches either way, and the
            // function names and keywords alongside a word are simply noise.
            var i = 0;
            while(i < definition.Length)
            {
                var c = definition[i];
                if (c == '\'')
                {
                    // A string literal: skip it, a doubled quote inside being an escaped one
                    i++;
                    while(i < definition.Length)
                    {
                        if(definition[i] == '\'')
                        {
                            if(i + 1 < definition.Length && definition[i + 1] == '\'')
                            {
                                i += 2;
                                continue;
                            }
                            break;
                        }
                        i++;
                    }
                    // This step moves past the closing quote, or past the end when the literal
                    // never closes.
                    i++;
                    continue;
                }
                if(c == '"' || c == '`' || c == '[')
                {
                    var close = c == '[' ? ']' : c;
                    var name = new StringBuilder();
                    i++;
                    // A doubled close character is an escaped one
                    while(i < definition.Length)
                    {
                        if(definition[i] == close)
                        {
                            if(i + 1 < definition.Length && definition[i + 1] == close)
                            {
                                name.Append(close);
                                i += 2;
                                continue;
                            }
                            break;
                        }
                        name.Append(definition[i]);
                        i++;
                    }
                    // A quoted name is compared exactly as written, so "Price" in double quotes
                    // does not match a column named "price".
                    quoted.Add(name.ToString());
                    i++;
                    continue;
                }
                if(Char.IsLetter(c) || c == '_')
                {
                    var word = new StringBuilder();
                    while(i < definition.Length && (Char.IsLetter(definition[i]) ||
                        Char.IsNumber(definition[i]) || definition[i] == '_' || definition[i] == '$'))
                    {
                        word.Append(definition[i]);
                        i++;
                    }
                    // Words are lowercased and each column is lowercased before the lookup, so an
                    // unquoted "Price" matches a column named "price".
                    bare.Add(word.ToString().ToLowerInvariant());
                    continue;
                }
                // A number isn't a name, and neither is the separator around it
                i++;
            }

            // The result keeps the order of `columns`, not the order in which names appear in the
            // definition, and each column appears once.
            return columns.Where(column => quoted.Contains(column) || bare.Contains(column.ToLowerInvariant())).ToList();
        }

        ///<summary>
        ///Whether the outermost parentheses close only at the very end of the text, string literals
        ///and quoted identifiers set aside.
        ///</summary>
        private static bool ClosesAtEnd(string text)
        {
            var depth = 0;
            char? quote = null;
            for(var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if(quote != null)
                {
                    // Inside a quote only the same quote character ends it, so a parenthesis
                    // within 'a)' or "x(" does not change the depth.
                    if(c == quote.Value) quote = null;
                    continue;
                }
                switch(c)
                {
                    case '\'':
                    case '"':
                    case '`':
                        quote = c;
                        break;
                    case '(':
                        depth += 1;
                        break;
                    case ')':
                        depth -= 1;
                        // Reaching depth 0 before the last character means the first parenthesis
                        // closes early: "(a) AND (b)" closes at index 2, so its outer parentheses
                        // are not one pair and stay on.
                        if(depth == 0 && i != text.Length - 1) return false;
                        break;
                }
            }
            // An unbalanced text such as "((a)" ends at depth 1 and returns false, so Condition
            // leaves its parentheses in place.
            return depth == 0;
        }

        private sealed class Token
        {
            public Token(string text, int start, int end, bool isQuoted)
            {
                Text = text;
                Start = start;
                End = end;
                IsQuoted = isQuoted;
            }
            public string Text { get; }
            public int Start { get; }
            public int End { get; }
            public bool IsQuoted { get; }

            ///<summary>The name itself, without the quotes around a quoted one.</summary>
            public string Name
            {
                get
                {
                    if(!this.IsQuoted || this.Text.Length < 2) return this.Text;
                    var close = this.Text[0] == '[' ? ']' : this.Text[0];
                    return this.Text.Substring(1, this.Text.Length - 2)
                        .Replace(new string(close, 2), close.ToString());
                }
            }
        }

        ///<summary>
        ///The checks out of a CREATE TABLE statement: every CHECK in its parentheses (nested
        ///parentheses stay with the clause they belong to), whether or not it's named. An unnamed
        ///one, such as a column-level check without CONSTRAINT, is left with an empty name.
        ///</summary>
        public static List<SQLCheck> Parse(string sql)
        {
            var tokens = SQLCheck.Tokens(sql);
            // The first "(" opens the column list; a name before it stays out of the clauses.
            var open = tokens.FindIndex(token => token.Text == "(");
            if(open < 0) return new List<SQLCheck>();

            // The clauses, split at the commas of the definition's own parentheses
            var clauses = new List<List<Token>>();
            var current = new List<Token>();
            var depth = 0;
            var index = open + 1;
            while(index < tokens.Count)
            {
                var token = tokens[index];
                if(token.Text == "(")
                {
                    depth += 1;
                }
                else if(token.Text == ")")
                {
                    // A ")" at depth 0 closes the definition's own parentheses, so any text after
                    // it, such as table options, is never read.
                    if(depth == 0) break;
                    depth -= 1;
                }
                else if(token.Text == "," && depth == 0)
                {
                    clauses.Add(current);
                    current = new List<Token>();
                    index += 1;
                    continue;
                }
                current.Add(token);
                index += 1;
            }
            clauses.Add(current);

            // A clause that opens with one of these words is a table constraint; any other clause
            // defines a column
            var keywords = new HashSet<string> {"CONSTRAINT", "PRIMARY", "UNIQUE", "CHECK", "FOREIGN",
                "INDEX", "PROJECTION", "KEY"};

            // Every column the table names
            var columns = new List<string>();
            foreach(var clause in clauses)
            {
                if(clause.Count == 0) continue;
                var first = clause[0];
                // A quoted first token is always a column name, even when it is spelled like a
                // keyword, such as "CHECK" in double quotes.
                if(first.IsQuoted || !keywords.Contains(first.Text.ToUpperInvariant()))
                {
                    columns.Add(first.Name);
                }
            }
            var checks = new List<SQLCheck>();
            foreach(var clause in clauses)
            {
                if(clause.Count == 0) continue;
                var first = clause[0];
                var isColumn = first.IsQuoted || !keywords.Contains(first.Text.ToUpperInvariant());
                // In a column clause the first token is the column's own name, so the search for
                // CHECK starts one token later.
                var position = isColumn ? 1 : 0;
                while(position < clause.Count)
                {
                    if(clause[position].IsQuoted || clause[position].Text.ToUpperInvariant() != "CHECK")
                    {
                        position += 1;
                        continue;
                    }
                    var name = "";
                    // A name is recorded only when CONSTRAINT sits two tokens before CHECK, as in
                    // "CONSTRAINT c CHECK"; any other layout leaves the name empty.
                    if(position >= 2 && !clause[position - 2].IsQuoted &&
                        clause[position - 2].Text.ToUpperInvariant() == "CONSTRAINT")
                    {
                        name = clause[position - 1].Name;
                    }

                    // The definition's end: for a column clause the parenthesis that closes the
                    // one after CHECK, for a table clause the end of the clause
                    var end = clause.Count;
                    var tail = position + 1;
                    // A column-level check ends at the parenthesis that matches the one after
                    // CHECK, so later clauses such as DEFAULT or REFERENCES stay outside the
                    // definition.
                    if(isColumn && tail < clause.Count && clause[tail].Text == "(")
                    {
                        var level = 0;
                        for(var search = tail; search < clause.Count; search += 1)
                        {
                            if(clause[search].Text == "(")
                            {
                                level += 1;
                            }
                            else if(clause[search].Text == ")")
                            {
                                level -= 1;
                                if(level == 0)
                                {
                                    end = search;
                                    break;
                                }
                            }
                        }
                        // `tail` moves past the opening parenthesis. `end` points at the closing
                        // one, so the definition is the text strictly between them.
                        tail += 1;
                    }
                    // Also true for "CHECK ()" and for a CHECK that ends its clause, which are
                    // skipped instead of producing an empty definition.
                    if(tail >= end)
                    {
                        // Nothing inside the parentheses, so no condition to record
                        position = end + 1;
                        continue;
                    }

                    // The condition is the text from the first token to the last, kept as written
                    var start = clause[tail].Start;
                    // For a table clause `end` is the clause length, so the definition runs
                    // through the clause's last token, including the outer parentheses that
                    // Condition later strips.
                    var stop = clause[end - 1].End;
                    // The definition is cut from the original text by character offsets, so
                    // spacing, case and comments inside it stay as they were written.
                    var definition = sql.Substring(start, stop - start + 1);

                    // Which columns the condition reads: a column clause reads its own, and a table
                    // clause reads the ones its condition names
                    List<string> columnsInDefinition;
                    if(!isColumn)
                    {
                        columnsInDefinition = ColumnsIn(definition, columns);
                    }
                    else
                    {
                        columnsInDefinition = new List<string> { first.Name };
                    }
                    checks.Add(new SQLCheck(name, columnsInDefinition, definition));

                    // Past the definition's end
                    position = end + 1;
                }
            }
            return checks;
        }

        ///<summary>Splits the statement into tokens, skipping whitespace and comments.</summary>
        private static List<Token> Tokens(string sql)
        {
            var tokens = new List<Token>();
            var i = 0;
            while(i < sql.Length)
            {
                var c = sql[i];
                if(Char.IsWhiteSpace(c))
                {
                    i += 1;
                    continue;
                }
                if(c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while(i < sql.Length && sql[i] != '\n') i += 1;
                    continue;
                }
                if(c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    i += 2;
                    while(i + 1 < sql.Length && (sql[i] != '*' || sql[i + 1] != '/')) i += 1;
                    // For an unclosed block comment this steps past the end, which ends the loop.
                    i += 2;
                    continue;
                }
                // Quoted names are single tokens, or a comma inside one quoted name would split
                // the definition into clauses; "[" and "]" quote names in the bracketed form, and
                // for every quote but "]" a doubled close is an escape.
                // A single-quoted string literal is handled the same way.
                if(c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    var close = c == '[' ? ']' : c;
                    var start = i;
                    i += 1;
                    while(i < sql.Length)
                    {
                        if(sql[i] == close)
                        {
                            // For "]" a doubled close is not treated as an escape, so "[a]]b]"
                            // ends at its first "]".
                            if(close != ']' && i + 1 < sql.Length && sql[i + 1] == close)
                            {
                                i += 2;
                                continue;
                            }
                            break;
                        }
                        i += 1;
                    }
                    // An unclosed quote runs to the end of the text, and the Min keeps the token
                    // inside the string.
                    var end = Math.Min(i, sql.Length - 1);
                    // A string literal becomes one token that is not marked as quoted, so it is
                    // never read as a name, and a comma or parenthesis inside it is not split out.
                    tokens.Add(new Token(sql.Substring(start, end - start + 1), start, end, c != '\''));
                    i += 1;
                    continue;
                }
                if(Char.IsLetter(c) || Char.IsNumber(c) || c == '_' || c == '$')
                {
                    var start = i;
                    while(i < sql.Length)
                    {
                        var t = sql[i];
                        // A dot is part of a word here, so "s.t" is one token, while ColumnsIn
                        // does not include dots in a word.
                        if(!Char.IsLetter(t) && !Char.IsNumber(t) && t != '_' && t != '$' && t != '.') break;
                        i += 1;
                    }
                    tokens.Add(new Token(sql.Substring(start, i - start), start, i - 1, false));
                    continue;
                }
                tokens.Add(new Token(c.ToString(), i, i, false));
                i += 1;
            }
            return tokens;
        }
    }
}
