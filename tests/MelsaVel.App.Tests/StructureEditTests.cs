/*
 * Tests that stage table, index, key, check, trigger, view, function and database changes as the
 * editing screens do, then commit them through the service layer against live PostgreSQL and
 * MariaDB sessions, and check SQL Server's statement builders as text. The StructureEdit helpers
 * mutate an SQLItem's rows or key list and queue them on the item; Commit turns everything queued
 * on the service into SQL with GenerateSQL, runs it in one transaction, and on success drops the
 * staged changes and reloads. Because of that reload, tests look an item up again after a commit
 * instead of reusing the one they staged on. Each live test class builds its own uniquely named
 * schema or table prefix in its constructor and removes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.MariaDB;
using MelsaVel.Source.Drivers.MicrosoftSQLServer;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Editing a table's structure and creating tables and databases, below the WPF screens, in
    /// the order the screens run it: the structure tab loads the columns with
    /// DatabaseService.FetchStructure, FormatStructureResult and GetStructureColumns (the index
    /// tab with FetchIndex); the grid adds a column with SQLItem.AddEmptyRow and edits a cell
    /// with Update, then AddUpdateRow; the default window's string tab is Update, its expression
    /// tab UpdateConstant; ForeignKeyWindow adds a SQLForeignKey marked WillInsert; the sidebar's
    /// new table is CreateTableStructure and AddTable, its delete sets WillDelete with the
    /// DeleteItemValidationWindow choices; CheckWindow and TriggerWindow add and delete rows of
    /// their grids (the trigger list run as TriggerWindow runs it), the clone window calls
    /// MakeClone, ViewTab's SQL tab reads FetchViewDefinition and FunctionTab's load
    /// FetchItemDefinition, and their editors UpdateCreationStatement. The commit (WorkspaceController.CommitChangesCore and
    /// CommitQueries) shows DatabaseHelper.GenerateSQL, runs it with ProcessWithTransaction and
    /// then reloads. The grid, windows and alerts themselves are WPF and are not reached.
    /// </summary>
    internal static class StructureEdit
    {
        /// <summary>A structure or index row as the grid adds it, with the cells the user typed.</summary>
        internal static RowInterface AddRow(SQLItem item, RowType type, List<ColumnInterface> columns, params (string column, string value)[] cells)
        {
            // The new row starts with no typed cells; the (column, value) pairs are then applied
            // in the order given, each one queued as its own edit, so a later pair sees the
            // earlier ones already set.
            var row = item.AddEmptyRow(type, columns, new List<string>(), false);
            foreach (var (column, value) in cells) Edit(item, type, row, column, value);
            return row;
        }

        /// <summary>A cell edit as the grid commits it.</summary>
        internal static void Edit(SQLItem item, RowType type, RowInterface row, string column, string value)
        {
            // The column is found by Name with Single, so a misspelt column, or two columns
            // sharing a name, throws before anything is staged; Update is given the column's
            // Index, which can differ from the pair's position in the call.
            row.Update(value, row.AllColumns.Single(c => c.Name == column).Index);
            // Queuing under the row type is what lets GenerateSQL find the row at commit; an
            // Update without it would change the row and produce no statement.
            item.AddUpdateRow(type, row);
        }

        /// <summary>The default window's expression tab.</summary>
        internal static void Expression(SQLItem item, RowInterface row, string expression)
        {
            // UpdateConstant, unlike Update, makes the default an expression: the tests expect
            // now() and uuid() written bare, while the same text through Edit would come out
            // quoted, as 'new' does. The target is fixed to column_default and to structure rows.
            row.UpdateConstant(expression, row.AllColumns.Single(c => c.Name == "column_default").Index);
            // Queued as a structure row, so this helper is only meant for rows of the structure
            // grid.
            item.AddUpdateRow(RowType.Structure, row);
        }

        /// <summary>The structure tab's load of the columns.</summary>
        internal static (QueryResultInterface result, List<ColumnInterface> columns) Structure(DatabaseService service, SQLItem item)
        {
            // A non-zero Status fails the test here with the driver's message, before any
            // formatting is attempted.
            var result = service.FetchStructure(item);
            Assert.True(result.Status == 0, result.Message);
            // Run on the result before its columns are turned into grid columns, in the order the
            // structure tab uses.
            DatabaseHelper.FormatStructureResult(service, item, result);
            // The columns returned are the set AddRow needs for a new structure row; the result is
            // kept for reading the existing rows.
            return (result, DatabaseHelper.GetStructureColumns(result.Columns, item));
        }

        /// <summary>
        /// Single throws if no row, or more than one, carries that column name, so after a rename
        /// only the new name can be looked up.
        /// </summary>
        internal static RowInterface Column(QueryResultInterface structure, string name) =>
            structure.Rows.Single(r => r.Raw("column_name") == name);

        /// <summary>A foreign key as ForeignKeyWindow commits a new one.</summary>
        internal static SQLForeignKey AddForeignKey(SQLItem child, SQLItem parent, string childColumn, string parentColumn, string onDelete)
        {
            // The constructor gets empty placeholders; every field the commit reads is set right
            // after. WillInsert is what makes the commit emit ADD FOREIGN KEY for it.
            var key = new SQLForeignKey("", "", "", new List<string>(), "", "", new List<string>(), "", "") { WillInsert = true };
            key.ChildName = child.Name;
            key.ChildSchema = child.Schema;
            key.ParentName = parent.Name;
            key.ParentSchema = parent.Schema;
            key.ParentNames = new List<string>();
            key.ParentColumns = new List<string> { parentColumn };
            key.ChildColumns = new List<string> { childColumn };
            // OnUpdate is fixed to NO ACTION; the expected statements in the tests carry only an
            // ON DELETE clause.
            key.OnUpdate = "NO ACTION";
            key.OnDelete = onDelete;
            // Added straight to the child's key list with no AddUpdateRow, and the commits still
            // emit it, so GenerateSQL reads the foreign key list itself.
            child.ForeignKeys.Add(key);
            return key;
        }

        /// <summary>A row deleted in the grid: marked and queued as an update of the item.</summary>
        internal static void Delete(SQLItem item, RowType type, RowInterface row)
        {
            // The mark is set before queuing; the check test shows a deleted row becomes a DROP
            // CONSTRAINT under the row's current name.
            row.WillDelete = true;
            item.AddUpdateRow(type, row);
        }

        /// <summary>The table's triggers as TriggerWindow lists them: the driver's queries as one command, rows gathered per chunk.</summary>
        internal static (List<ColumnInterface> columns, List<RowInterface> rows) Triggers(DatabaseService service, SQLItem item)
        {
            // Rows from every chunk are gathered here; columns stay null if no chunk reports any.
            var rows = new List<RowInterface>();
            List<ColumnInterface> columns = null;
            // The driver's trigger queries are joined with newlines and sent as one Command-syntax
            // query with compact rows.
            var query = new QueryParams(string.Join("\n", service.database.TableTriggerQuery(item)), QueryType.Data, "", null, QuerySyntax.Command) { UseCompactRows = true };
            // The lists are read after ExecuteQuery returns, so the method relies on every
            // callback having run by then.
            service.ExecuteQuery(query, (finished, res) =>
            {
                // A null result is skipped rather than asserted, so only real chunks are checked.
                if (res == null) return;
                Assert.True(res.Status == 0, res.Message);
                rows.AddRange(res.Rows);
                // Columns are taken from the latest chunk that has any, so a chunk without columns
                // does not wipe them; the trigger test needs columns even when no trigger exists
                // yet.
                if (res.Columns?.Count > 0) columns = res.Columns;
            });
            return (columns, rows);
        }

        /// <summary>
        /// The statements the commit shows, then their run as CommitQueries does it; on success
        /// the pending changes are dropped and the session reloads.
        /// </summary>
        internal static (List<string> sql, bool ok, QueryResultInterface error) Commit(DatabaseService service)
        {
            // GenerateSQL also yields the statements that must touch at most one row; its second
            // out value is not used here.
            var sql = DatabaseHelper.GenerateSQL(service, out var singleRow, out _);
            // Statements in that set run with ExpectedMaxRows 1, all others with no limit. Set
            // membership is by text, so it depends on the generated strings matching exactly.
            var (ok, error) = service.ProcessWithTransaction(sql.Select(q => new QueryParams(q, QueryType.Data) { ExpectedMaxRows = singleRow.Contains(q) ? 1 : null }));
            // Only success discards the staged changes and reloads; after a failure they stay
            // staged and the session is stale, which is why the failing-key test reloads by hand.
            if (ok)
            {
                DatabaseHelper.DiscardChanges(service);
                service.ReloadData();
            }
            // The statements are returned on failure too, so a test can check what was attempted.
            return (sql, ok, error);
        }
    }

    /// <summary>
    /// Each instance works in its own schema, creates teams and people in it, and drops it with
    /// CASCADE on Dispose, so tests do not see each other's objects.
    /// </summary>
    public class PostgresStructureEditTests : IDisposable
    {
        /// <summary>
        /// "s2st_" plus the first 12 of the 32 hex digits of a GUID in "N" form: lower case, so it
        /// works unquoted in raw SQL, while the generator still quotes it.
        /// </summary>
        private readonly string schema = "s2st_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Names are recorded before a database is created, so Dispose drops it even if the test
        /// fails partway.
        /// </summary>
        private readonly List<string> databases = new List<string>();
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "PostgreSQL", LazyLoadSchemaItems = 1 });
        private readonly PGDatabase database = new PGDatabase();

        public PostgresStructureEditTests()
        {
            // The schema passed here is the one the raw SQL and expected statements use.
            TestSessions.Connect(service, database, TestSessions.PostgresParams(), schema);
            // people.team_id is created without a key, so the tests can add one and see it come
            // back.
            Run("CREATE SCHEMA " + schema + "; CREATE TABLE " + schema + ".teams (id integer PRIMARY KEY, name text); " +
                "CREATE TABLE " + schema + ".people (id integer PRIMARY KEY, name text, age integer, team_id integer);");
            // Without this reload service.Tables would not list the new tables and Table() would
            // throw.
            service.ReloadData();
        }

        private void Run(string sql) => TestSessions.Run(service, sql);

        /// <summary>
        /// Single throws when the name is missing or appears twice; the list only changes when the
        /// service reloads.
        /// </summary>
        private SQLItem Table(string name) => service.Tables.Single(t => t.Name == name);

        public void Dispose()
        {
            // If no connection is available the SQL is skipped through the null-conditional calls,
            // but Close and Shutdown still run.
            var c = database.AvailableConnection();
            // CASCADE removes the tables, views, functions and triggers a test left in the schema.
            c?.Execute(new QueryParams("DROP SCHEMA IF EXISTS " + schema + " CASCADE;"));
            // Database names are double-quoted because a test uses one with capitals and a space.
            foreach (var name in databases) c?.Execute(new QueryParams("DROP DATABASE IF EXISTS \"" + name + "\";"));
            database.Close();
            service.Shutdown();
        }

        [Fact]
        public void StructureCommitRenamesRetypesAddsADefaultedColumnAnIndexAndAForeignKey()
        {
            // Five different changes are staged on one item before a single commit; the expected
            // list fixes their order.
            var people = Table("people");
            var (structure, columns) = StructureEdit.Structure(service, people);
            // Rename and retype are staged on loaded rows, so the statements still name the
            // columns as stored.
            StructureEdit.Edit(people, RowType.Structure, StructureEdit.Column(structure, "name"), "column_name", "full_name");
            StructureEdit.Edit(people, RowType.Structure, StructureEdit.Column(structure, "age"), "data_type", "bigint");
            // The default typed as "new" is a literal and comes out quoted.
            StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "status"), ("data_type", "text"), ("column_default", "new"));
            var index = service.FetchIndex(people);
            // No index_name is typed; the expected SQL shows people_status_idx built from table
            // and column, with BTREE.
            StructureEdit.AddRow(people, RowType.Index, index.Columns, ("column_name", "status"));
            StructureEdit.AddForeignKey(people, Table("teams"), "team_id", "id", "CASCADE");

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            // The table as the generator writes it, schema and name each double-quoted.
            var t = "\"" + schema + "\".\"people\"";
            Assert.Equal(new[]
            {
                "ALTER TABLE " + t + " RENAME COLUMN \"name\" TO \"full_name\";",
                "ALTER TABLE " + t + " ALTER COLUMN \"age\" SET DATA TYPE bigint;",
                "ALTER TABLE " + t + "\nADD COLUMN \"status\" text DEFAULT 'new';",
                "CREATE INDEX \"people_status_idx\" ON " + t + " USING BTREE (\"status\");",
                "ALTER TABLE " + t + " ADD FOREIGN KEY (\"team_id\") REFERENCES \"" + schema + "\".\"teams\" (\"id\") ON DELETE CASCADE;",
            }, sql);

            // Read back as the structure and index tabs load them after the reload.
            people = Table("people");
            // After the reload the added column comes last and the renamed one keeps its place.
            var (after, _) = StructureEdit.Structure(service, people);
            Assert.Equal(new[] { "id", "full_name", "age", "team_id", "status" }, after.Rows.Select(r => r.Raw("column_name")));
            Assert.Equal("bigint", StructureEdit.Column(after, "age").Raw("format_type"));
            // PostgreSQL reports the literal default with its cast, 'new'::text, not as typed.
            Assert.Equal("'new'::text", StructureEdit.Column(after, "status").Raw("column_default"));
            // The foreign_key cell reads as schema.table (column) for the referencing column.
            Assert.Equal(schema + ".teams (id)", StructureEdit.Column(after, "team_id").Raw("foreign_key"));
            var indexes = service.FetchIndex(people);
            Assert.Contains(indexes.Rows, r => r.Raw("index_name") == "people_status_idx" && r.Raw("column_name") == "status");
            var key = Assert.Single(people.ForeignKeys);
            Assert.Equal((schema, "teams", "id", "team_id", "CASCADE"), (key.ParentSchema, key.ParentName, key.ParentColumns.Single(), key.ChildColumns.Single(), key.OnDelete));
        }

        [Fact]
        public void NewTableIsCreatedUnderItsQuotedNameAndDroppedWithCascade()
        {
            // The sidebar's new table, renamed to a name with capitals and a space, with a column
            // named by a reserved word.
            var item = new SQLItem("", schema, "untitled_table_" + (service.Tables.Count + 1), "table", database) { WillInsert = true };
            // CreateTableStructure prepares one pending column; the expected CREATE TABLE shows it
            // as id, text, primary key, ahead of the two columns added below.
            item.CreateTableStructure();
            // Registering the item with the service is what lets GenerateSQL see the new table.
            service.AddTable(item);
            // The placeholder name untitled_table_N (N is the table count plus one) is replaced
            // before commit; only the new name appears in the SQL.
            item.UpdateName("Order Items");
            // Single asserts there is exactly one pending row; its AllColumns serve as the column
            // set for the rows added next.
            var columns = item.WillInsertColumns.Single().AllColumns;
            StructureEdit.AddRow(item, RowType.Structure, columns, ("column_name", "user"), ("data_type", "text"));
            // is_nullable NO becomes NOT NULL and the typed default becomes 'open', in that order
            // in the definition.
            StructureEdit.AddRow(item, RowType.Structure, columns, ("column_name", "state"), ("data_type", "text"), ("is_nullable", "NO"), ("column_default", "open"));

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            // Column definitions are joined by a bare comma and the key is written as a trailing
            // PRIMARY KEY clause.
            Assert.Equal(new[] { "CREATE TABLE \"" + schema + "\".\"Order Items\" (\"id\" text,\"user\" text,\"state\" text NOT NULL DEFAULT 'open', PRIMARY KEY (\"id\"));" }, sql);
            var created = Table("Order Items");
            var structure = StructureEdit.Structure(service, created).result;
            Assert.Equal(new[] { "id", "user", "state" }, structure.Rows.Select(r => r.Raw("column_name")));
            Assert.Equal(("NO", "'open'::text"), (StructureEdit.Column(structure, "state").Raw("is_nullable"), StructureEdit.Column(structure, "state").Raw("column_default")));
            // Primary lists the key columns of the reloaded table.
            Assert.Equal(new List<string> { "id" }, created.Primary);

            // Deleted from the sidebar with "cascade" ticked: the view on it goes too.
            Run("CREATE VIEW " + schema + ".items_v AS SELECT * FROM " + schema + ".\"Order Items\";");
            // Reloaded so the view is known and Table returns the current item to mark for
            // deletion.
            service.ReloadData();
            var doomed = Table("Order Items");
            doomed.WillDelete = true;
            // With the cascade choice the DROP carries CASCADE; PostgreSQL refuses a plain DROP
            // TABLE while a view depends on the table.
            doomed.WillCascade = true;

            (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "DROP TABLE \"" + schema + "\".\"Order Items\" CASCADE;" }, sql);
            // Views are listed among service.Tables, so checking both names there shows the view
            // went with the table.
            Assert.DoesNotContain(service.Tables, t => t.Name == "Order Items" || t.Name == "items_v");
        }

        [Fact]
        public void CheckIsAddedChangedAndDroppedAsTheCheckWindowStagesIt()
        {
            var people = Table("people");
            var t = "\"" + schema + "\".\"people\"";
            // The check grid's columns come from FetchChecks; only the name and definition are
            // typed.
            StructureEdit.AddRow(people, RowType.Check, service.FetchChecks(people).Columns, ("check_name", "age_positive"), ("definition", "age > 0"));

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "ALTER TABLE " + t + " ADD CONSTRAINT \"age_positive\" CHECK (age > 0);" }, sql);
            var check = Assert.Single(service.FetchChecks(Table("people")).Rows);
            // The read-back check also names the column its definition uses.
            Assert.Equal(("age_positive", "age", "age > 0"), (check.Raw("check_name"), check.Raw("column_name"), check.Raw("definition")));

            // Changed: dropped under its stored name, added as edited.
            people = Table("people");
            // The row is fetched again from the reloaded table, so its stored name is
            // age_positive.
            check = service.FetchChecks(people).Rows.Single();
            StructureEdit.Edit(people, RowType.Check, check, "check_name", "adult");
            // Two edits on one row still yield one drop under the stored name and one add carrying
            // both new values.
            StructureEdit.Edit(people, RowType.Check, check, "definition", "age >= 18");
            (sql, ok, error) = StructureEdit.Commit(service);
            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "ALTER TABLE " + t + " DROP CONSTRAINT \"age_positive\";", "ALTER TABLE " + t + " ADD CONSTRAINT \"adult\" CHECK (age >= 18);" }, sql);

            people = Table("people");
            // The deleted row's current name, adult, is what the DROP CONSTRAINT uses.
            StructureEdit.Delete(people, RowType.Check, service.FetchChecks(people).Rows.Single());
            (sql, ok, error) = StructureEdit.Commit(service);
            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "ALTER TABLE " + t + " DROP CONSTRAINT \"adult\";" }, sql);
            Assert.Empty(service.FetchChecks(Table("people")).Rows);
        }

        [Fact]
        public void TriggerIsCreatedAndListedAsTheTriggerWindowListsIt()
        {
            // The trigger statement names this function only as text, so no reload is needed
            // before staging.
            Run("CREATE FUNCTION " + schema + ".upper_name() RETURNS trigger LANGUAGE plpgsql AS $$BEGIN NEW.name := upper(NEW.name); RETURN NEW; END$$;");
            var people = Table("people");
            // No trigger exists yet, yet the columns from this empty listing are used to add one.
            var (columns, rows) = StructureEdit.Triggers(service, people);
            Assert.Empty(rows);
            // The statement cell is written after FOR EACH ROW as typed.
            StructureEdit.AddRow(people, RowType.Trigger, columns, ("name", "people_upper"), ("event", "INSERT"), ("timing", "BEFORE"), ("statement", "EXECUTE FUNCTION " + schema + ".upper_name()"));

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "CREATE TRIGGER \"people_upper\" BEFORE INSERT ON \"" + schema + "\".\"people\" FOR EACH ROW EXECUTE FUNCTION " + schema + ".upper_name();" }, sql);
            var trigger = Assert.Single(StructureEdit.Triggers(service, Table("people")).rows);
            Assert.Equal(("people_upper", "INSERT", "BEFORE"), (trigger.Raw("name"), trigger.Raw("event"), trigger.Raw("timing")));
            Run("INSERT INTO " + schema + ".people (id, name) VALUES (1, 'ann');");
            // Inserting 'ann' and reading 'ANN' shows the created trigger runs before the insert.
            Assert.Equal("ANN", TestSessions.Run(service, "SELECT name FROM " + schema + ".people;").Rows.Single().Raw("name"));
        }

        [Fact]
        public void TableIsClonedWithItsDataUnderTheNameTheCloneWindowGives()
        {
            Run("INSERT INTO " + schema + ".people (id, name) VALUES (1, 'ann'), (2, 'bob');");
            var people = Table("people");
            // The second argument true asks for the data too; the MariaDB test passes false and
            // gets an empty LIKE copy.
            people.MakeClone(true, true, "people_copy");

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            // With data, PostgreSQL's clone is CREATE TABLE ... AS TABLE, copying rows but no
            // constraints.
            Assert.Equal(new[] { "CREATE TABLE \"" + schema + "\".\"people_copy\" AS TABLE \"" + schema + "\".\"people\";" }, sql);
            Assert.Contains(service.Tables, t => t.Name == "people_copy");
            Assert.Equal(new[] { "ann", "bob" }, TestSessions.Run(service, "SELECT name FROM " + schema + ".people_copy ORDER BY id;").Rows.Select(r => r.Raw("name")));
            // Nothing stays staged after the commit, so a second commit would not clone again.
            Assert.Empty(DatabaseHelper.GenerateSQL(service));
        }

        [Fact]
        public void RenameRunsAfterTheColumnCommentAndKeyChangesOfTheSameCommit()
        {
            var people = Table("people");
            var (structure, _) = StructureEdit.Structure(service, people);
            StructureEdit.Edit(people, RowType.Structure, StructureEdit.Column(structure, "age"), "data_type", "bigint");
            people.UpdateComment("who works here");
            StructureEdit.AddForeignKey(people, Table("teams"), "team_id", "id", "CASCADE");
            // The rename is staged last here, but its place in the SQL comes from the generator,
            // not from staging order.
            people.UpdateName("staff");

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            var t = "\"" + schema + "\".\"people\"";
            // Every statement before the rename still uses the old name, and RENAME TO runs last,
            // so each of them finds the table.
            Assert.Equal(new[]
            {
                "ALTER TABLE " + t + " ALTER COLUMN \"age\" SET DATA TYPE bigint;",
                "COMMENT ON TABLE " + t + " IS 'who works here';",
                "ALTER TABLE " + t + " ADD FOREIGN KEY (\"team_id\") REFERENCES \"" + schema + "\".\"teams\" (\"id\") ON DELETE CASCADE;",
                "ALTER TABLE " + t + " RENAME TO \"staff\";",
            }, sql);
            // After the reload the old name is gone and the retype and key are found under staff.
            Assert.DoesNotContain(service.Tables, item => item.Name == "people");
            var staff = Table("staff");
            Assert.Equal("bigint", StructureEdit.Column(StructureEdit.Structure(service, staff).result, "age").Raw("format_type"));
            Assert.Equal("teams", Assert.Single(staff.ForeignKeys).ParentName);
        }

        [Fact]
        public void FunctionDefinitionLoadsAsTheFunctionTabLoadsItAndItsEditIsSaved()
        {
            Run("CREATE FUNCTION " + schema + ".add_one(x integer) RETURNS integer LANGUAGE sql AS 'SELECT x + 1';");
            service.ReloadData();
            var function = service.Functions.Single(f => f.Name == "add_one");

            // FunctionTab.LoadDataAsync: the definition's first row, as the editor shows it.
            var definition = service.FetchItemDefinition(function);
            Assert.True(definition.Status == 0, definition.Message);
            // Setting CreationStatement directly is a load; only UpdateCreationStatement below
            // stages a change.
            function.CreationStatement = DatabaseHelper.GetItemDefinition(definition.Rows[0]);
            Assert.StartsWith("CREATE OR REPLACE FUNCTION " + schema + ".add_one(x integer)", function.CreationStatement);
            Assert.Contains("SELECT x + 1", function.CreationStatement);

            // The editor's text change, then the commit.
            function.UpdateCreationStatement(function.CreationStatement.Replace("x + 1", "x + 2"));
            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            Assert.Single(sql);
            Assert.Equal("5", TestSessions.Run(service, "SELECT " + schema + ".add_one(3) AS v;").Rows.Single().Raw("v"));
        }

        [Fact]
        public void DatabaseIsCreatedUnderItsQuotedNameADuplicateIsReportedAndItDrops()
        {
            // Capitals and a space make the name need quoting; the hex part keeps runs apart.
            var name = "S2St " + Guid.NewGuid().ToString("N").Substring(0, 8);
            databases.Add(name);

            // In the MariaDB test these two arguments carry a character set and a collation.
            var created = service.CreateDatabase(name, "Default", "Default");
            Assert.True(created.IsOk, created.Message);
            service.LoadDatabases();
            Assert.Contains(service.Databases, d => d.Name == name);

            var again = service.CreateDatabase(name, "Default", "Default");
            // A duplicate is reported through IsOk false and the server's own message, not an
            // exception.
            Assert.False(again.IsOk);
            Assert.Contains("database \"" + name + "\" already exists", again.Message);

            var dropped = service.DropDatabase(name);
            Assert.True(dropped.IsOk, dropped.Message);
            // LoadDatabases refreshes the list; without it the dropped name would still be listed.
            service.LoadDatabases();
            Assert.DoesNotContain(service.Databases, d => d.Name == name);
        }

        [Fact]
        public void DefaultIsWrittenAsAnExpressionOrAsALiteralByItsTabAndType()
        {
            var people = Table("people");
            var (_, columns) = StructureEdit.Structure(service, people);
            // Expression tab: written as it is.
            var created = StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "created"), ("data_type", "timestamp"));
            // The expression replaces the default of a row already added with AddRow.
            StructureEdit.Expression(people, created, "now()");
            // String tab: a number stays bare for a numeric type, a date starting with a digit and
            // any text are quoted (the quote inside doubled).
            StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "qty"), ("data_type", "integer"), ("column_default", "5"));
            StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "due"), ("data_type", "date"), ("column_default", "2026-01-31"));
            StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "note"), ("data_type", "text"), ("column_default", "it's"));

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            // All four added columns share one ALTER TABLE, clauses joined by a comma and a
            // newline.
            Assert.Equal(new[]
            {
                "ALTER TABLE \"" + schema + "\".\"people\"\nADD COLUMN \"created\" timestamp DEFAULT now(),\nADD COLUMN \"qty\" integer DEFAULT 5," +
                "\nADD COLUMN \"due\" date DEFAULT '2026-01-31',\nADD COLUMN \"note\" text DEFAULT 'it''s';",
            }, sql);
            var after = StructureEdit.Structure(service, Table("people")).result;
            // PostgreSQL reads literals back with their casts, while the expression and the bare
            // number come back as written.
            Assert.Equal(new[] { "now()", "5", "'2026-01-31'::date", "'it''s'::text" },
                new[] { "created", "qty", "due", "note" }.Select(c => StructureEdit.Column(after, c).Raw("column_default")));
        }

        [Fact]
        public void FailingForeignKeyIsReportedAndTheColumnAddedBeforeItIsRolledBack()
        {
            var people = Table("people");
            var (_, columns) = StructureEdit.Structure(service, people);
            // This column is the first statement of the commit and must be undone when the key
            // fails.
            StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "owner"), ("data_type", "text"));
            // teams.name has no unique constraint: the key cannot be made.
            StructureEdit.AddForeignKey(people, Table("teams"), "owner", "name", "NO ACTION");

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.False(ok);
            // Both statements were attempted: the column add first, then the key that fails.
            Assert.Equal(2, sql.Count);
            Assert.StartsWith("ALTER TABLE \"" + schema + "\".\"people\"\nADD COLUMN \"owner\" text", sql[0]);
            Assert.Contains("there is no unique constraint matching given keys for referenced table \"teams\"", error.Message);
            // Commit does not reload after a failure, so the test reloads to see the database as
            // it is.
            service.ReloadData();
            // The column is absent, so the failing key undid the column added earlier in the same
            // transaction.
            Assert.DoesNotContain("owner", StructureEdit.Structure(service, Table("people")).result.Rows.Select(r => r.Raw("column_name")));
        }
    }

    /// <summary>
    /// SQL Server's structure statements, built from a structure row as its structure query gives
    /// it (no SQL Server runs here, so they are checked as text).
    /// </summary>
    public class SqlServerStructureEditTests
    {
        /// <summary>
        /// Builds a row as SQL Server's structure query gives it: each pair's position is both the
        /// column Index and the key of its field, and every column is typed SS_NVARCHAR.
        /// </summary>
        internal static RowInterface Row(params (string column, string value)[] cells)
        {
            // Keyed by position, so repeated column names are accepted here but would make Edit's
            // Single throw.
            var columns = cells.Select((cell, i) => (ColumnInterface)new ColumnData(cell.column, i, -1, -1, 0, DataType.SS_NVARCHAR)).ToDictionary(c => c.Index);
            return new RowData(columns.Keys.ToDictionary(i => i, i => (FieldDataInterface)new FieldData { Data = cells[i].value }), columns);
        }

        [Fact]
        public void ColumnChangesNameTheColumnAsRenamedInTheSameEditAndKeepItsNotNull()
        {
            // No database or service is involved; AlterItemQuery on a new SSDatabase turns the
            // queued row into statements.
            var item = new SQLItem("1", "dbo", "people", "table", null);
            var row = Row(("default_constraints_name", "DF_people_age"), ("column_name", "age"), ("data_type", "int"), ("is_nullable", "NO"), ("column_default", "((0))"));
            StructureEdit.Edit(item, RowType.Structure, row, "column_name", "years");
            StructureEdit.Edit(item, RowType.Structure, row, "is_nullable", "YES");
            StructureEdit.Edit(item, RowType.Structure, row, "column_default", "1");

            // sp_rename runs first so the later statements can use the new name years; dropping
            // the stored default constraint by name precedes adding the new default.
            Assert.Equal(new[]
            {
                "sp_rename '[dbo].[people].[age]', 'years';",
                "ALTER TABLE [dbo].[people] ALTER COLUMN [years] int NULL;",
                "ALTER TABLE [dbo].[people] DROP CONSTRAINT DF_people_age;",
                "ALTER TABLE [dbo].[people] ADD DEFAULT '1' FOR [years]",
            }, new SSDatabase().AlterItemQuery(item));

            // A type change alone keeps the column NOT NULL.
            item = new SQLItem("1", "dbo", "people", "table", null);
            // With only the type changed, is_nullable NO from the row is written as NOT NULL.
            StructureEdit.Edit(item, RowType.Structure, Row(("column_name", "id"), ("data_type", "int"), ("is_nullable", "NO")), "data_type", "bigint");
            Assert.Equal("ALTER TABLE [dbo].[people] ALTER COLUMN [id] bigint NOT NULL;", new SSDatabase().AlterItemQuery(item).Single());
        }

        [Fact]
        public void CreateTableKeepsEachColumnsSizeAndNotNull()
        {
            var item = new SQLItem("1", "dbo", "people", "table", null);
            // Every column also carries a Create Table cell equal to its name and a null default.
            RowInterface Column(string name, string type, string length, string precision, string scale, string nullable) =>
                Row(("column_name", name), ("data_type", type), ("data_length", length), ("numeric_precision", precision), ("numeric_scale", scale), ("is_nullable", nullable), ("column_default", null), ("Create Table", name));
            // A hand-built result stands for the definition query; only its Rows are filled.
            var definition = new EmptyQueryResult
            {
                Rows = new List<RowInterface>
                {
                    Column("name", "varchar", "100", "0", "0", "NO"),
                    Column("title", "nvarchar", "100", "0", "0", "YES"),
                    Column("note", "nvarchar", "-1", "0", "0", "YES"),
                    Column("price", "decimal", "9", "10", "2", "NO"),
                    Column("id", "int", "4", "10", "0", "NO"),
                }
            };

            // The nvarchar length 100 is a byte count and is written as 50 characters; -1 becomes
            // max; decimal takes precision 10 and scale 2 instead of the length 9; int gets no
            // size; nullable columns get no keyword.
            Assert.Equal("CREATE TABLE [dbo].[people] (\n    [name] varchar(100) NOT NULL,\n    [title] nvarchar(50),\n    [note] nvarchar(max),\n"
                + "    [price] decimal(10,2) NOT NULL,\n    [id] int NOT NULL\n)", new SSDatabase().TableCreationStatement(item, definition, true).Single());
        }

        [Fact]
        public void ViewEditTurnsALowerCaseCreateIntoAnAlter()
        {
            // The stored statement is lower case, as a server may return it.
            var item = new SQLItem("1", "dbo", "adults", "view", null) { CreationStatement = "create view dbo.adults as select * from dbo.people" };
            item.UpdateCreationStatement("create view dbo.adults as select * from dbo.people where age >= 18");

            // Only the leading create is rewritten to ALTER VIEW; the rest of the edited text is
            // kept as typed.
            Assert.Equal("ALTER VIEW dbo.adults as select * from dbo.people where age >= 18", new SSDatabase().AlterTableUpdateViewQuery(item).Single());
        }
    }

    /// <summary>
    /// The comparisons the grid makes after a structure reload to decide whether a column's keys or
    /// enum members changed and its column has to be rebuilt.
    /// </summary>
    public class StructureReloadCompareTests
    {
        [Fact]
        public void AnEditedForeignKeyOfTheSameCountIsAChange()
        {
            // Keys differ only in parent table and parent column, so each comparison tests one
            // field at equal list length.
            SQLForeignKey Key(string parent, string column) =>
                new SQLForeignKey("fk_team", "public", parent, new List<string> { column }, "public", "people", new List<string> { "team_id" }, "NO ACTION", "NO ACTION");

            // Compare is true for matching lists and false when a single key's parent table or
            // column changed.
            Assert.True(new List<SQLForeignKey> { Key("teams", "id") }.Compare(new List<SQLForeignKey> { Key("teams", "id") }));
            Assert.False(new List<SQLForeignKey> { Key("teams", "id") }.Compare(new List<SQLForeignKey> { Key("squads", "id") }));
            Assert.False(new List<SQLForeignKey> { Key("teams", "id") }.Compare(new List<SQLForeignKey> { Key("teams", "code") }));
        }

        [Fact]
        public void AnEnumWithAChangedMemberIsAChange()
        {
            // An enum type whose members are the given strings, compared by its Define list.
            DatabaseType Enum(params string[] members) => new DatabaseType("public", "mood", 1) { Define = members.ToList() };

            Assert.True(Enum("sad", "ok").Compare(Enum("sad", "ok")));
            // Same count, one member replaced: Compare reports a change.
            Assert.False(Enum("sad", "ok").Compare(Enum("sad", "happy")));
        }
    }

    public class MariaDbStructureEditTests : IDisposable
    {
        /// <summary>
        /// MariaDB tables live in the connected database, so a GUID prefix on each table name keeps
        /// tests apart.
        /// </summary>
        private readonly string prefix = "s2st_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "MariaDB" });
        private readonly MADatabase database = new MADatabase();

        public MariaDbStructureEditTests()
        {
            // No schema is passed; the expected SQL shows the tables qualified with the connected
            // database, shop.
            TestSessions.Connect(service, database, TestSessions.MariaDbParams());
            Run("CREATE TABLE " + prefix + "_teams (id INT PRIMARY KEY);");
            Run("CREATE TABLE " + prefix + "_people (id INT PRIMARY KEY, name VARCHAR(50), age INT, team_id INT);");
            service.ReloadData();
        }

        /// <summary>
        /// Raw SQL runs on a driver connection and fails the test on a non-zero status.
        /// </summary>
        private void Run(string sql)
        {
            var result = database.AvailableConnection().Execute(new QueryParams(sql));
            Assert.True(result.Status == 0, result.Message);
        }

        /// <summary>
        /// The prefix is added here, so callers pass names starting with an underscore.
        /// </summary>
        private SQLItem Table(string name) => service.Tables.Single(t => t.Name == prefix + name);

        public void Dispose()
        {
            var c = database.AvailableConnection();
            // Foreign key checks are turned off so tables drop whatever references remain between
            // them.
            c?.Execute(new QueryParams("SET FOREIGN_KEY_CHECKS=0;"));
            c?.Execute(new QueryParams("DROP VIEW IF EXISTS `" + prefix + "_adults`;"));
            // Every name a test may create is listed with IF EXISTS, since each test creates only
            // some of them.
            c?.Execute(new QueryParams("DROP TABLE IF EXISTS `" + prefix + "_people`, `" + prefix + "_teams`, `" + prefix + "_Log`, `" + prefix + "_staff`, `" + prefix + "_people_copy`;"));
            c?.Execute(new QueryParams("SET FOREIGN_KEY_CHECKS=1;"));
            // The database from the create test is dropped by its prefixed name.
            c?.Execute(new QueryParams("DROP DATABASE IF EXISTS `" + prefix + "_db`;"));
        }

        [Fact]
        public void StructureCommitIsOneAlterTableWhoseChangeClausesKeepTheLoadedDefault()
        {
            // All column changes, the added column and the index go into one ALTER TABLE; the key
            // gets its own statement.
            var people = Table("_people");
            var (structure, columns) = StructureEdit.Structure(service, people);
            // The row is kept so the expected CHANGE clause can repeat its character set and
            // collation as loaded.
            var name = StructureEdit.Column(structure, "name");
            // A name with a space is backquoted in the generated SQL.
            StructureEdit.Edit(people, RowType.Structure, name, "column_name", "full name");
            StructureEdit.Edit(people, RowType.Structure, StructureEdit.Column(structure, "age"), "data_type", "bigint");
            // order is a reserved word and is backquoted too.
            StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "order"), ("data_type", "varchar(20)"), ("column_default", "new"));
            // Unlike the PostgreSQL test, the index name is typed here and used as given.
            StructureEdit.AddRow(people, RowType.Index, service.FetchIndex(people).Columns, ("index_name", "idx_order"), ("column_name", "order"));
            StructureEdit.AddForeignKey(people, Table("_teams"), "team_id", "id", "SET NULL");

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            var t = "`shop`.`" + prefix + "_people`";
            // CHANGE restates the whole column: type, character set and collation, NULL, DEFAULT
            // NULL and an empty COMMENT, taken from the loaded row.
            Assert.Equal(new[]
            {
                "ALTER TABLE " + t + "\nCHANGE `name` `full name` varchar(50) CHARACTER SET " + name.Raw("character_set") + " COLLATE " + name.Raw("collation") +
                " NULL DEFAULT NULL COMMENT '',\nCHANGE `age` `age` bigint NULL DEFAULT NULL COMMENT '',\nADD COLUMN `order` varchar(20) DEFAULT 'new' COMMENT ''," +
                "\nADD INDEX `idx_order` (`order`);",
                "ALTER TABLE " + t + " ADD FOREIGN KEY (`team_id`) REFERENCES `shop`.`" + prefix + "_teams` (`id`) ON DELETE SET NULL;",
            }, sql);

            people = Table("_people");
            var after = StructureEdit.Structure(service, people).result;
            Assert.Equal(new[] { "id", "full name", "age", "team_id", "order" }, after.Rows.Select(r => r.Raw("column_name")));
            // The renamed column keeps its NULL default (not the text 'NULL').
            Assert.Equal(new[] { "NULL", "bigint(20)", "'new'" },
                new[] { StructureEdit.Column(after, "full name").Raw("column_default"), StructureEdit.Column(after, "age").Raw("data_type"), StructureEdit.Column(after, "order").Raw("column_default") });
            Assert.Contains(service.FetchIndex(people).Rows, r => r.Raw("index_name") == "idx_order" && r.Raw("column_name") == "order");
            var key = Assert.Single(people.ForeignKeys);
            Assert.Equal((prefix + "_teams", "id", "team_id", "SET NULL"), (key.ParentName, key.ParentColumns.Single(), key.ChildColumns.Single(), key.OnDelete));
        }

        [Fact]
        public void AddedColumnsDefaultIsWrittenAsAnExpressionOrAsALiteralByItsTab()
        {
            var people = Table("_people");
            var (_, columns) = StructureEdit.Structure(service, people);
            var uid = StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "uid"), ("data_type", "varchar(36)"));
            // The expression tab leaves uuid() bare, while the literal below is quoted with its
            // quote doubled.
            StructureEdit.Expression(people, uid, "uuid()");
            StructureEdit.AddRow(people, RowType.Structure, columns, ("column_name", "note"), ("data_type", "varchar(20)"), ("column_default", "it's"));

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "ALTER TABLE `shop`.`" + prefix + "_people`\nADD COLUMN `uid` varchar(36) DEFAULT uuid() COMMENT '',\nADD COLUMN `note` varchar(20) DEFAULT 'it''s' COMMENT '';" }, sql);
            var after = StructureEdit.Structure(service, Table("_people")).result;
            // MariaDB reports the expression as written and the literal quoted as stored.
            Assert.Equal(new[] { "uuid()", "'it''s'" }, new[] { "uid", "note" }.Select(c => StructureEdit.Column(after, c).Raw("column_default")));
        }

        [Fact]
        public void NewTableIsCreatedAndAReferencedTableDropsWithForeignKeyChecksOff()
        {
            // The new table is created in the connected database shop, which the expected SQL
            // qualifies with.
            var item = new SQLItem("", "shop", "untitled_table_" + (service.Tables.Count + 1), "table", database) { WillInsert = true };
            item.CreateTableStructure();
            service.AddTable(item);
            item.UpdateName(prefix + "_Log");
            // The single pending column row is edited in place and its AllColumns reused for the
            // rows added next.
            var id = item.WillInsertColumns.Single();
            // Its type is set to INT here; the PostgreSQL test leaves it at the generated default.
            StructureEdit.Edit(item, RowType.Structure, id, "data_type", "INT");
            StructureEdit.AddRow(item, RowType.Structure, id.AllColumns, ("column_name", "note"), ("data_type", "TEXT"));
            StructureEdit.AddRow(item, RowType.Structure, id.AllColumns, ("column_name", "level"), ("data_type", "VARCHAR(10)"), ("is_nullable", "NO"), ("column_default", "info"));

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "CREATE TABLE `shop`.`" + prefix + "_Log` (`id` INT,`note` TEXT,`level` VARCHAR(10) NOT NULL DEFAULT 'info', PRIMARY KEY (`id`));" }, sql);
            var structure = StructureEdit.Structure(service, Table("_Log")).result;
            Assert.Equal(new[] { "id", "note", "level" }, structure.Rows.Select(r => r.Raw("column_name")));
            Assert.Equal(("NO", "'info'"), (StructureEdit.Column(structure, "level").Raw("is_nullable"), StructureEdit.Column(structure, "level").Raw("column_default")));

            // teams is referenced by people: deleted with "ignore foreign key checks" ticked.
            Run("ALTER TABLE " + prefix + "_people ADD FOREIGN KEY (team_id) REFERENCES " + prefix + "_teams (id);");
            service.ReloadData();
            var teams = Table("_teams");
            teams.WillDelete = true;
            // With ignore-foreign-key set, the drop is wrapped between SET FOREIGN_KEY_CHECKS=0
            // and =1, giving three statements.
            teams.WillIgnoreForeignKey = true;

            (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "SET FOREIGN_KEY_CHECKS=0;", "DROP TABLE `shop`.`" + prefix + "_teams`;", "SET FOREIGN_KEY_CHECKS=1;" }, sql);
            Assert.DoesNotContain(service.Tables, t => t.Name == prefix + "_teams");
        }

        [Fact]
        public void RenameRunsAfterTheColumnChangeAndTheCheckOfTheSameCommit()
        {
            var people = Table("_people");
            var (structure, _) = StructureEdit.Structure(service, people);
            StructureEdit.Edit(people, RowType.Structure, StructureEdit.Column(structure, "age"), "data_type", "bigint");
            StructureEdit.AddRow(people, RowType.Check, service.FetchChecks(people).Columns, ("check_name", "age_positive"), ("definition", "age > 0"));
            people.UpdateName(prefix + "_staff");

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            // The column change and the check use the old name; RENAME TABLE runs last.
            var t = "`shop`.`" + prefix + "_people`";
            Assert.Equal(new[]
            {
                "ALTER TABLE " + t + "\nCHANGE `age` `age` bigint NULL DEFAULT NULL COMMENT '';",
                "ALTER TABLE " + t + " ADD CONSTRAINT `age_positive` CHECK (age > 0);",
                "RENAME TABLE " + t + " TO `" + prefix + "_staff`;",
            }, sql);
            var staff = Table("_staff");
            Assert.Equal("bigint(20)", StructureEdit.Column(StructureEdit.Structure(service, staff).result, "age").Raw("data_type"));
            var check = Assert.Single(service.FetchChecks(staff).Rows);
            // The server stores the check with the column backquoted, so it reads back as `age` >
            // 0.
            Assert.Equal(("age_positive", "`age` > 0"), (check.Raw("check_name"), check.Raw("definition")));
        }

        [Fact]
        public void TableIsClonedWithoutItsDataKeepingItsKey()
        {
            Run("INSERT INTO " + prefix + "_people (id, name) VALUES (1, 'ann');");
            // false for the data gives CREATE TABLE ... LIKE: the key is copied, the rows are not.
            Table("_people").MakeClone(true, false, prefix + "_people_copy");

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "CREATE TABLE `shop`.`" + prefix + "_people_copy` LIKE `shop`.`" + prefix + "_people`;" }, sql);
            Assert.Contains(service.FetchIndex(Table("_people_copy")).Rows, r => r.Raw("index_name") == "PRIMARY" && r.Raw("column_name") == "id");
            // The count comes back as the text "0".
            Assert.Equal("0", TestSessions.Run(service, "SELECT COUNT(*) AS n FROM " + prefix + "_people_copy;").Rows.Single().Raw("n"));
        }

        [Fact]
        public void ViewIsEditedFromItsBodyAndReadBack()
        {
            Run("INSERT INTO " + prefix + "_people (id, name, age) VALUES (1, 'ann', 30), (2, 'bob', 12);");
            // ann is 30 and bob is 12, so the view first shows ann only.
            Run("CREATE VIEW " + prefix + "_adults AS SELECT id, name FROM " + prefix + "_people WHERE age >= 18;");
            service.ReloadData();
            var view = Table("_adults");

            // ViewTab's SQL tab: the body alone, which the save puts after AS.
            var definition = service.FetchViewDefinition(view);
            Assert.True(definition.Status == 0, definition.Message);
            view.CreationStatement = DatabaseHelper.GetItemDefinition(definition.Rows[0]);
            Assert.StartsWith("select ", view.CreationStatement);
            var edited = view.CreationStatement.Replace(">= 18", "< 18");
            view.UpdateCreationStatement(edited);

            var (sql, ok, error) = StructureEdit.Commit(service);

            Assert.True(ok, error?.Message);
            // The save puts the body after AS in CREATE OR REPLACE VIEW.
            Assert.Equal(new[] { "CREATE OR REPLACE VIEW `shop`.`" + prefix + "_adults` AS " + edited }, sql);
            Assert.Contains("< 18", DatabaseHelper.GetItemDefinition(service.FetchViewDefinition(Table("_adults")).Rows[0]));
            // After the edit to < 18 only bob, aged 12, is returned.
            Assert.Equal("bob", TestSessions.Run(service, "SELECT name FROM " + prefix + "_adults;").Rows.Single().Raw("name"));
        }

        [Fact]
        public void DatabaseIsCreatedWithTheChosenCharacterSetAndCollationAndDrops()
        {
            var name = prefix + "_db";

            // The character set and collation are passed as chosen, not left as Default.
            var created = service.CreateDatabase(name, "utf8mb4", "utf8mb4_bin");

            Assert.True(created.IsOk, created.Message);
            // information_schema.schemata holds the database's default character set and
            // collation, read back to confirm both.
            var schemata = database.AvailableConnection().Execute(new QueryParams(
                "SELECT default_character_set_name AS cs, default_collation_name AS co FROM information_schema.schemata WHERE schema_name='" + name + "';"));
            Assert.Equal(("utf8mb4", "utf8mb4_bin"), (schemata.Rows.Single().Raw("cs"), schemata.Rows.Single().Raw("co")));
            var dropped = service.DropDatabase(name);
            Assert.True(dropped.IsOk, dropped.Message);
            // The list is reloaded so the dropped database no longer shows.
            service.LoadDatabases();
            Assert.DoesNotContain(service.Databases, d => d.Name == name);
        }
    }
}
