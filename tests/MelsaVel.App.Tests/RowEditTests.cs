/*
 * Runs the row-editing and commit path end to end against live PostgreSQL and MariaDB sessions. A
 * test creates its tables and loads a table's rows. It then queues cell edits, new rows and
 * deletions on the table item through Edit, AddRow and Delete. Commit turns that pending state
 * into SQL, runs it in one transaction, and clears the pending changes only when the transaction
 * succeeds. Each assertion checks both the generated statement text and what the server holds
 * afterwards. Edit and Delete record their undo entry before changing the row, so the undo history
 * and the item's pending rows stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Editing a table's data and committing it, against the test PostgreSQL server (and MariaDB,
    /// whose driver builds its statements apart). The grid (TableContentV4, WPF) cannot be
    /// created: each test makes the calls it makes on the service and the item — ApplyEditedValue
    /// (undo entry, its text-to-NULL/constant lines copied in Edit, row.Update, item.AddUpdateRow), TryAddEmptyRow
    /// (item.AddEmptyRow), MarkRowsDeleted (WillDelete, AddUpdateRow) — on rows fetched the way
    /// TableTab fetches them (FetchRowQuery, compact rows), after TableTab's LoadTableMetaData.
    /// The commit is WorkspaceController.CommitChangesCore/CommitQueries below their WPF calls:
    /// DatabaseHelper.GenerateSQL (the text the review shows), NoWhereWarning.Check on the row
    /// statements, ProcessWithTransaction with one expected row for single-row statements.
    /// </summary>
    public class RowEditTests : IDisposable
    {
        /// <summary>
        /// Twelve hex digits of a fresh GUID give each test instance its own schema, since xUnit
        /// builds a new instance per test; the "N" format drops hyphens, so the name stays a plain
        /// identifier usable unquoted in CREATE SCHEMA and in the tests' qualified table names.
        /// </summary>
        private readonly string schema = "s2row_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// SafeMode 1 lies inside the 0-2 range in which, as the no-WHERE test shows,
        /// NoWhereWarning.Check actually builds and inspects the row statements during Commit.
        /// </summary>
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "PostgreSQL", LazyLoadSchemaItems = 1, SafeMode = 1 });
        private readonly PGDatabase database = new PGDatabase();
        /// <summary>
        /// Set only after TestSessions.Connect returns; tests that never call Open leave it false,
        /// so Dispose passes null instead of a schema name.
        /// </summary>
        private bool opened;

        private void Open(string tables)
        {
            TestSessions.Connect(service, database, TestSessions.PostgresParams(), schema);
            opened = true;
            // The schema is created in the same batch as the caller's tables, so the table text
            // must already qualify names with the schema.
            Run("CREATE SCHEMA " + schema + "; " + tables);
            // Without this reload, service.Tables would not list the tables just created and
            // OpenTable's Single lookup would throw.
            service.ReloadData();
        }

        private QueryResultInterface Run(string sql) => TestSessions.Run(service, sql);

        /// <summary>The table tab opening an item: its metadata, then its rows as compact rows.</summary>
        private static (SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns) OpenTable(DatabaseService service, string name)
        {
            // Single throws when no loaded table, or more than one, has this name.
            var item = service.Tables.Single(t => t.Name == name);
            item.MetaLoaded = true;
            // Loads the key information that the tests read through item.Primary and that
            // GenerateSQL later uses for WHERE clauses, such as "id" = 1.
            service.LoadTableMetaData(item);
            // Asks for up to 1000 rows from offset 0 with empty filter and order text; every table
            // here holds three rows at most.
            var query = service.FetchRowQuery(item, null, 0, 1000, "", "", false, 0);
            // Compact rows are the kind whose pending edits DetachCompactPendingRows and the
            // restore plan handle in the reload test.
            query.UseCompactRows = true;
            var rows = new List<RowInterface>();
            List<ColumnInterface> columns = null;
            // Each result must report status 0; rows accumulate across results, and the columns
            // come from the last result, whose Index values Edit passes to row.Update.
            service.ExecuteQuery(query, (finished, res) => { Assert.Equal(0, res.Status); rows.AddRange(res.Rows); columns = res.Columns; });
            return (item, rows, columns);
        }

        /// <summary>TableContentV4.ApplyEditedValue for a data cell.</summary>
        private static void Edit(DatabaseService service, SQLItem item, RowInterface row, ColumnInterface column, string newValue)
        {
            // The undo entry is taken before the row changes, so it can hold the value being
            // replaced; service.Undo in the reload test depends on it.
            service.AddUndoStack(item, RowType.Data, row, column, ActionType.Modified);
            // Branch order decides the stored value. String columns keep the typed text, so "NULL"
            // in note becomes the literal 'NULL' and "" stays ''. Typed columns turn empty text or
            // NULL in any letter case into SQL NULL. Moment columns keep NOW() or
            // CURRENT_TIMESTAMP as an unquoted constant. Anything else is left to the driver, so "
            // 12.345 " goes out unquoted with its spaces.
            if (column.IsString()) row.Update(newValue, column.Index);
            else if (string.IsNullOrEmpty(newValue) || string.Equals(newValue, "NULL", StringComparison.OrdinalIgnoreCase)) row.Update(null, column.Index);
            else if (column.IsMoment() && (string.Equals(newValue, "CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase) || string.Equals(newValue, "NOW()", StringComparison.OrdinalIgnoreCase))) row.UpdateConstant(newValue, column.Index);
            else row.Update(newValue, column.Index);
            // Queuing the same row twice still yields one UPDATE listing both columns, as the
            // first test's expected SQL shows.
            item.AddUpdateRow(RowType.Data, row);
        }

        /// <summary>TableContentV4.TryAddEmptyRow as AddEmptyRow calls it.</summary>
        private static RowInterface AddRow(DatabaseService service, SQLItem item, List<ColumnInterface> columns, int index)
        {
            // The empty value list and false start the row blank. Its values come from later Edit
            // calls, and only the columns set appear in the INSERT: id, name and price, but not
            // note.
            var row = item.AddEmptyRow(RowType.Data, columns, new List<string>(), false);
            // The index is where the row sits in the grid; callers pass rows.Count to place it
            // after the loaded rows.
            service.AddUndoStack(item, RowType.Data, new List<RowInterface> { row }, null, new List<int> { index }, ActionType.Add);
            return row;
        }

        /// <summary>TableContentV4.MarkRowsDeleted for a stored row.</summary>
        private static void Delete(DatabaseService service, SQLItem item, RowInterface row, int index)
        {
            // The row keeps its loaded values; with WillDelete set, the commit emits a DELETE
            // keyed on those values instead of an UPDATE.
            service.AddUndoStack(item, RowType.Data, new List<RowInterface> { row }, null, new List<int> { index }, ActionType.Delete);
            row.WillDelete = true;
            item.AddUpdateRow(RowType.Data, row);
        }

        /// <summary>WorkspaceController.CommitChangesCore and CommitQueries below their windows.</summary>
        private static (List<string> queries, List<NoWhereWarning.Flagged> flagged, bool ok, QueryResultInterface error) Commit(DatabaseService service)
        {
            DatabaseChangeFinalizeScope.Capture(service);
            // singleRowQueries collects statements meant to touch one row. The next step gives
            // them ExpectedMaxRows 1, so a statement affecting two rows fails the transaction, as
            // in the unique-key test.
            var queries = DatabaseHelper.GenerateSQL(service, out var singleRowQueries, out _);
            // The statements are passed as a builder; with safe mode 3 the no-WHERE test shows the
            // builder is never invoked.
            var flagged = NoWhereWarning.Check(service, () => DatabaseHelper.GetRowChangeQueries(service));
            var (ok, error) = service.ProcessWithTransaction(queries.Select(query => new QueryParams(query, QueryType.Data)
            {
                ExpectedMaxRows = singleRowQueries.Contains(query) ? 1 : null
            }));
            // Pending changes are discarded only on success; after a failure they stay on the
            // item.
            if (ok) DatabaseHelper.DiscardChanges(service);
            return (queries, flagged, ok, error);
        }

        /// <summary>
        /// Columns are joined with "|" and a NULL prints as "∅", which tells SQL NULL apart from
        /// the four-letter text NULL.
        /// </summary>
        private static List<string> Read(DatabaseService service, string sql) =>
            service.ExecuteQuery(new QueryParams(sql)).Rows.Select(r => string.Join("|", r.AllColumns.Select(c => r.Raw(c.Index) ?? "∅"))).ToList();

        public void Dispose()
        {
            // A null schema means Open never connected, so there is nothing to drop.
            TestSessions.DropSchemaAndClose(service, database, opened ? schema : null);
        }

        [Fact]
        public void EditInsertAndDeleteInTheGridCommitAsOneTransaction()
        {
            Open("CREATE TABLE " + schema + ".items (id integer PRIMARY KEY, name text, price numeric(8,2), note text);" +
                 "INSERT INTO " + schema + ".items VALUES (1, 'Ann', 1.50, 'x'), (2, 'Bo', 2.00, 'y'), (3, 'Cy', 3.00, 'z');");
            var (item, rows, columns) = OpenTable(service, "items");
            Assert.Equal(new[] { "id" }, item.Primary);
            var col = columns.ToDictionary(c => c.Name);

            // The single quote must come out doubled, while double quotes and non-ASCII characters
            // pass through unchanged.
            Edit(service, item, rows[0], col["name"], "O'Brien \"Zoë\" 東京");
            Edit(service, item, rows[0], col["note"], "NULL");
            var added = AddRow(service, item, columns, rows.Count);
            Edit(service, item, added, col["id"], "4");
            Edit(service, item, added, col["name"], "it's");
            // Written unquoted as 12.5; numeric(8,2) reads it back as 12.50.
            Edit(service, item, added, col["price"], "12.5");
            Delete(service, item, rows[1], 1);

            var (queries, flagged, ok, error) = Commit(service);

            // Statements come out as UPDATE, DELETE, INSERT even though the new row was added
            // before the deletion.
            Assert.Equal(new[]
            {
                "UPDATE \"" + schema + "\".\"items\" SET \"name\" = 'O''Brien \"Zoë\" 東京', \"note\" = 'NULL' WHERE \"id\" = 1;",
                "DELETE FROM \"" + schema + "\".\"items\" WHERE (\"id\" = 2);",
                "INSERT INTO \"" + schema + "\".\"items\" (\"id\", \"name\", \"price\") VALUES\n(4, 'it''s', 12.5);",
            }, queries);
            // Each statement either has a WHERE or is an INSERT, so nothing is flagged.
            Assert.Empty(flagged);
            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "1|O'Brien \"Zoë\" 東京|1.50|NULL", "3|Cy|3.00|z", "4|it's|12.50|∅" },
                Read(service, "SELECT id, name, price, note FROM " + schema + ".items ORDER BY id;"));
            Assert.False(DatabaseHelper.IsModified(service));
        }

        [Fact]
        public void TableWithoutKeyFindsTheRowByAllItsOriginalValuesAndTouchesOneDuplicate()
        {
            // Rows one and two are identical, and at is NULL in both, so no column set picks out
            // one of them.
            Open("CREATE TABLE " + schema + ".tags (label text, n integer, at date);" +
                 "INSERT INTO " + schema + ".tags VALUES ('a', 1, NULL), ('a', 1, NULL), ('b', 2, '2026-01-02');");
            var (item, rows, columns) = OpenTable(service, "tags");
            Assert.Empty(item.Primary);
            var col = columns.ToDictionary(c => c.Name);

            Edit(service, item, rows[0], col["label"], "c");
            Delete(service, item, rows[1], 1);
            var (queries, _, ok, error) = Commit(service);

            // Every original value, NULL as IS NULL, inside the ctid lookup that pins one row.
            var table = "\"" + schema + "\".\"tags\"";
            var where = "\"label\" = 'a' AND \"n\" = 1 AND \"at\" IS NULL";
            // The UPDATE runs first and turns one duplicate into 'c'. The DELETE's LIMIT 1 lookup
            // then finds the only remaining ('a', 1, NULL) row, leaving b and c.
            Assert.Equal(new[]
            {
                "UPDATE " + table + " SET \"label\" = 'c' WHERE (tableoid, ctid) = (SELECT tableoid, ctid FROM " + table + " WHERE " + where + " LIMIT 1);",
                "DELETE FROM " + table + " WHERE (tableoid, ctid) = (SELECT tableoid, ctid FROM " + table + " WHERE (" + where + ") LIMIT 1);",
            }, queries);
            Assert.True(ok, error?.Message);
            Assert.Equal(new[] { "b|2|2026-01-02", "c|1|∅" }, Read(service, "SELECT label, n, at FROM " + schema + ".tags ORDER BY label;"));
        }

        [Fact]
        public void AUniqueKeyMatchingTwoRowsRollsTheWholeCommitBack()
        {
            // Without a primary key a unique index identifies rows, but it lets several NULLs in.
            Open("CREATE TABLE " + schema + ".codes (code text UNIQUE, name text);" +
                 "INSERT INTO " + schema + ".codes VALUES ('k', 'y'), (NULL, 'x'), (NULL, 'x');");
            var (item, rows, columns) = OpenTable(service, "codes");
            var col = columns.ToDictionary(c => c.Name);
            // The first of the two rows whose code is NULL.
            var nullRow = rows.First(r => r.Raw("code") == null);

            Edit(service, item, rows.Single(r => r.Raw("code") == "k"), col["name"], "z");
            Edit(service, item, nullRow, col["name"], "w");
            var (queries, _, ok, error) = Commit(service);

            // The unique column alone forms the WHERE, and IS NULL matches both NULL rows, so this
            // statement affects two rows against a limit of one.
            Assert.Equal("UPDATE \"" + schema + "\".\"codes\" SET \"name\" = 'w' WHERE \"code\" IS NULL;", queries[1]);
            Assert.False(ok);
            var exceeded = Assert.IsType<RowCountExceededResult>(error);
            Assert.Equal(2, exceeded.RecordsAffected);
            // The error names the second statement, the one that went past the limit, not the
            // first.
            Assert.Equal(queries[1], exceeded.Query.Raw);
            // The first statement went back with the one that touched two rows.
            Assert.Equal(new[] { "k|y", "∅|x", "∅|x" }, Read(service, "SELECT code, name FROM " + schema + ".codes ORDER BY code NULLS LAST;"));
        }

        [Fact]
        public void TextTypedIntoTypedColumnsIsWrittenAsTheGridAndDriverConvertIt()
        {
            Open("CREATE TABLE " + schema + ".vals (id integer PRIMARY KEY, qty integer, price numeric(8,2), ok boolean, born date, seen timestamp, note text);" +
                 "INSERT INTO " + schema + ".vals VALUES (1, 5, 1.00, false, '2000-01-01', '2000-01-01 00:00:00', 'n');");
            var (item, rows, columns) = OpenTable(service, "vals");
            var col = columns.ToDictionary(c => c.Name);
            var row = rows.Single();

            // After commit: qty is NULL, price 12.345 rounds to 12.35 under numeric(8,2), and the
            // boolean 'yes' reads back as t.
            Edit(service, item, row, col["qty"], "null");         // NULL in any case, in a typed column: SQL NULL
            Edit(service, item, row, col["price"], " 12.345 ");   // a numeric literal goes in unquoted
            Edit(service, item, row, col["ok"], "yes");           // the server reads the quoted text
            Edit(service, item, row, col["born"], "2026-02-03");
            Edit(service, item, row, col["seen"], "now()");       // a moment column keeps NOW() as an expression
            Edit(service, item, row, col["note"], "");            // a text column keeps the empty text
            var (queries, _, ok, error) = Commit(service);

            Assert.Equal(new[]
            {
                "UPDATE \"" + schema + "\".\"vals\" SET \"qty\" = NULL, \"price\" =  12.345 , \"ok\" = 'yes', \"born\" = '2026-02-03', \"seen\" = now(), \"note\" = '' WHERE \"id\" = 1;",
            }, queries);
            Assert.True(ok, error?.Message);
            // Comparing seen with now() checks that the server set the timestamp itself, without
            // fixing the exact time.
            var back = Run("SELECT qty, price, ok, born, now() - seen < interval '1 minute' AS fresh, note FROM " + schema + ".vals;").Rows.Single();
            Assert.Equal(new[] { null, "12.35", "t", "2026-02-03", "t", "" }, new[] { "qty", "price", "ok", "born", "fresh", "note" }.Select(c => back.Raw(c)));
        }

        [Fact]
        public void TheCommitsNoWhereCheckFlagsUpdatesAndDeletesThatReachEveryRow()
        {
            // No connection is opened; the database is assigned directly, and both services are
            // shut down at the end.
            var pg = new DatabaseService(new Connection { DriverName = "PostgreSQL", SafeMode = 1 }) { database = new PGDatabase() };
            var statements = new List<string>
            {
                "UPDATE t SET a = (SELECT b FROM u WHERE u.id = 1);",   // a WHERE in a subquery limits nothing
                "DELETE FROM t WHERE id IN (SELECT id FROM u);",
                "SELECT * FROM t FOR UPDATE;",
                "DELETE FROM t;",
            };

            var flagged = NoWhereWarning.Check(pg, () => statements);

            // The second statement has a top-level WHERE and the third is a SELECT, so neither is
            // flagged. The first statement's only WHERE sits inside its subquery.
            Assert.Equal(new[] { statements[0], statements[3] }, flagged.Select(f => f.Statement));
            var update = flagged[0].Findings.Single();
            // The finding starts at 0 and spans the statement minus its final semicolon.
            Assert.Equal((UnconditionalWriteDetector.Verb.Update, 0, statements[0].Length - 1), (update.Verb, update.Start, update.Length));
            Assert.Equal(UnconditionalWriteDetector.Verb.Delete, flagged[1].Findings.Single().Verb);

            // MySQL's DELETE ... LIMIT is still unconditional, but bounded.
            var limited = NoWhereWarning.Check(new[] { "DELETE FROM t ORDER BY id LIMIT 10" }, SQLDriver.MariaDB).Single().Findings.Single();
            Assert.True(limited.IsLimited);

            // Outside safe modes 0-2 the statements are not even built.
            var off = new DatabaseService(new Connection { DriverName = "PostgreSQL", SafeMode = 3 }) { database = new PGDatabase() };
            // The builder throws if called, so an empty result also proves it was never run.
            Assert.Empty(NoWhereWarning.Check(off, () => throw new InvalidOperationException("built")));
            pg.Shutdown();
            off.Shutdown();
        }

        [Fact]
        public void ACommentRightAfterANumberIsNoWhereClause()
        {
            // The "--" right after the digit starts a comment, so the word "where" after it does
            // not count as a clause.
            var flagged = NoWhereWarning.Check(new[] { "UPDATE t SET a = 1-- where to narrow it later" }, SQLDriver.PostgreSQL);
            Assert.Equal(UnconditionalWriteDetector.Verb.Update, flagged.Single().Findings.Single().Verb);
        }

        [Fact]
        public void MariaDbWritesItsOwnQuotingAndStopsAKeylessEditAtOneRow()
        {
            // This test has no per-test schema; unique table names take its place, and the finally
            // block drops them.
            var table = "s2row_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var maria = new MelsaVel.Source.Drivers.MariaDB.MADatabase();
            var ma = new DatabaseService(new Connection { DriverName = "MariaDB" });
            try
            {
                TestSessions.Connect(ma, maria, TestSessions.MariaDbParams());
                var create = ma.ExecuteQuery(new QueryParams("CREATE TABLE " + table + " (id INT PRIMARY KEY, name VARCHAR(50), n INT);" +
                    "CREATE TABLE " + table + "_nk (label VARCHAR(10), n INT);" +
                    "INSERT INTO " + table + " VALUES (1, 'Ann', 1), (2, 'Bo', 2);" +
                    "INSERT INTO " + table + "_nk VALUES ('a', 1), ('a', 1);"));
                Assert.True(create.Status == 0, create.Message);
                ma.ReloadData();
                var (item, rows, columns) = OpenTable(ma, table);
                var (keyless, keylessRows, keylessColumns) = OpenTable(ma, table + "_nk");

                // MariaDB escapes with backslashes: the quote becomes \' and the backslash is
                // doubled, unlike PostgreSQL's doubled quote. columns[2] is the INT column n, so
                // "" turns into NULL.
                Edit(ma, item, rows[0], columns[1], "O'Brien \\ Zoë");
                Edit(ma, item, rows[0], columns[2], "");
                // A row pasted as TSV (CreateRowsFromTsv): its key comes with it.
                var added = item.AddEmptyRow(RowType.Data, columns, new List<string> { "3", "it's" }, true);
                // After commit only ids 1 and 3 remain; the pasted row's n was never set and reads
                // back NULL.
                Delete(ma, item, rows[1], 1);
                // The keyless table has two identical rows; MariaDB bounds the UPDATE with LIMIT 1
                // where PostgreSQL used the ctid subquery.
                Edit(ma, keyless, keylessRows[0], keylessColumns[0], "b");
                var (queries, _, ok, error) = Commit(ma);

                Assert.Equal(new[]
                {
                    "UPDATE `shop`.`" + table + "` SET `name` = 'O\\'Brien \\\\ Zoë', `n` = NULL WHERE `id` = 1;",
                    "DELETE FROM `shop`.`" + table + "` WHERE (`id` = 2);",
                    "INSERT INTO `" + table + "` (`id`, `name`) VALUES\n(3, 'it\\'s');",
                    "UPDATE `shop`.`" + table + "_nk` SET `label` = 'b' WHERE `label` = 'a' AND `n` = 1 LIMIT 1;",
                }, queries);
                Assert.True(ok, error?.Message);
                Assert.Equal(new[] { "1|O'Brien \\ Zoë|∅", "3|it's|∅" }, Read(ma, "SELECT id, name, n FROM " + table + " ORDER BY id;"));
                // Only one of the two duplicates changed to b.
                Assert.Equal(new[] { "a|1", "b|1" }, Read(ma, "SELECT label, n FROM " + table + "_nk ORDER BY label;"));
            }
            finally
            {
                // Runs even when an assertion fails; AvailableConnection may be null if connecting
                // failed.
                maria.AvailableConnection()?.Execute(new QueryParams("DROP TABLE IF EXISTS " + table + ", " + table + "_nk;"));
                ma.Shutdown();
            }
        }

        [Fact]
        public void AReloadWithAnEditPendingPutsTheEditsOnTheReloadedRows()
        {
            Open("CREATE TABLE " + schema + ".items (id integer PRIMARY KEY, name text);" +
                 "INSERT INTO " + schema + ".items VALUES (1, 'Ann'), (2, 'Bo'), (3, 'Cy');");
            var (item, rows, columns) = OpenTable(service, "items");
            Edit(service, item, rows[1], columns[1], "Bea");
            Delete(service, item, rows[2], 2);
            // The grid lets its page go before the reload (CleanUpRows).
            item.DetachCompactPendingRows();

            // TableTab.AppendData on a reload: the fresh rows go through its RowUpdateService first.
            var fresh = OpenTable(service, "items").rows;
            // The service restores pending edits onto freshly fetched rows that stand for the same
            // stored rows.
            var rowUpdate = new RowUpdateService { DatabaseSv = service };
            // This plan is made before ClearCache, so it carries the earlier cache state.
            var stale = rowUpdate.PrepareRestorePlan(fresh);
            // A plan made before the cache was cleared (the tab rebound) is dropped whole.
            rowUpdate.ClearCache();
            // After ClearCache the stale plan is skipped whole rather than applied in part.
            Assert.True(rowUpdate.ApplyRestorePlan(stale).SkippedByVersion);
            var plan = rowUpdate.PrepareRestorePlan(fresh);
            // The actions target the fresh copies of the edited row and the deleted row.
            Assert.Equal(new[] { fresh[1], fresh[2] }, plan.Actions.Select(a => a.Row));
            Assert.Equal(2, rowUpdate.ApplyRestorePlan(plan).AppliedActions);

            // The pending list now holds the fresh rows instead of the detached ones.
            Assert.Equal(new[] { fresh[1], fresh[2] }, item.WillUpdateRows);
            Assert.Equal("Bea", fresh[1].EditedRaw(columns[1].Index));
            Assert.True(fresh[2].WillDelete);
            // The undo history, which knows the old rows, reaches the reloaded one.
            service.Undo();
            Assert.False(fresh[2].WillDelete);
            Assert.Equal(new[] { fresh[1] }, item.WillUpdateRows);
            var (queries, _, ok, error) = Commit(service);
            // Only the surviving edit reaches the commit, keyed on id 2.
            Assert.Equal(new[] { "UPDATE \"" + schema + "\".\"items\" SET \"name\" = 'Bea' WHERE \"id\" = 2;" }, queries);
            Assert.True(ok, error?.Message);
        }

        [Fact]
        public void TheRowDetailJsonViewKeepsDateStringsAndRefusesCutOffJson()
        {
            var none = System.Threading.CancellationToken.None;
            // The date-like string keeps its text while whitespace between tokens is dropped.
            Assert.Equal("{\"day\":\"2024-01-02T10:20:30.500\"}",
                MelsaVel.Source.Windows.Workspace.Control.RowDetailV3JsonTransform.Transform("{ \"day\": \"2024-01-02T10:20:30.500\" }", false, none));
            // JSON cut off before its closing brackets gives null rather than a partial result.
            Assert.Null(MelsaVel.Source.Windows.Workspace.Control.RowDetailV3JsonTransform.Transform("{\"a\": [1, 2", true, none));
        }
    }
}
