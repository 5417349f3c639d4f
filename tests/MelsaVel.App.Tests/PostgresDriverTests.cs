using System;
using System.Collections.Generic;
using System.Linq;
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
    /// The PostgreSQL driver against the test server (127.0.0.1:54321, tests/servers.sh), through
    /// the session the way DatabaseService.Connect's direct branch sets it up: the driver
    /// InitDatabase picks for SQLDriver.PostgreSQL (new PGDatabase), Connect with the
    /// ConnectionParams built from the connection, then the service's own ExecuteQuery,
    /// ProcessWithTransaction and ReloadData. Connect itself is not run: it asks for secrets and
    /// starts script gates through WPF windows, and on failure shows a WPF alert.
    /// </summary>
    public class PostgresDriverTests : IDisposable
    {
        private readonly string schema = "s2pg_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "PostgreSQL", LazyLoadSchemaItems = 1 });
        private readonly PGDatabase database = new PGDatabase();
        private bool opened;

        /// <summary>Connects, hands the driver to the session, and makes this test's schema and table.</summary>
        private void Open()
        {
            TestSessions.Connect(service, database, TestSessions.PostgresParams(), schema);
            opened = true;
            Run("CREATE SCHEMA " + schema + "; CREATE TABLE " + schema + ".people (id integer PRIMARY KEY, name text, price numeric(8,2), seen timestamp);");
        }

        /// <summary>
        /// A query the way the result view runs it: streamed, compact rows. Each batch keeps the rows
        /// it carried (the driver hands the same result again with a new row list).
        /// </summary>
        private List<(bool finished, QueryResultInterface result, List<RowInterface> rows)> Stream(string sql)
        {
            var batches = new List<(bool, QueryResultInterface, List<RowInterface>)>();
            service.ExecuteQuery(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command) { UseCompactRows = true },
                (finished, result) => batches.Add((finished, result, result.Rows)));
            return batches;
        }

        private QueryResultInterface Run(string sql) => TestSessions.Run(service, sql);

        public void Dispose()
        {
            TestSessions.DropSchemaAndClose(service, database, opened ? schema : null);
        }

        [Fact]
        public void CreateInsertSelectReturnsColumnsAndRows()
        {
            Open();
            var insert = Stream("INSERT INTO " + schema + ".people VALUES (1, 'Zoë Ünal 東京', 12.5, '2026-03-04 05:06:07'), (2, NULL, NULL, NULL);").Last().result;
            Assert.Equal(0, insert.Status);
            Assert.Equal(2, insert.RecordsAffected);

            var batches = Stream("SELECT id, name, price, seen FROM " + schema + ".people ORDER BY id;");

            var result = batches.Single().result;
            Assert.True(batches.Single().finished);
            Assert.Equal(0, result.Status);
            Assert.Equal(new[] { "id", "name", "price", "seen" }, result.Columns.Select(c => c.Name));
            Assert.Equal(new[] { DataType.PG_int4, DataType.PG_text, DataType.PG_numeric, DataType.PG_timestamp }, result.Columns.Select(c => c.Type));
            Assert.Equal(new[] { "1", "Zoë Ünal 東京", "12.50", "2026-03-04 05:06:07" }, new[] { "id", "name", "price", "seen" }.Select(c => result.Rows[0].Raw(c)));
            Assert.Equal(new[] { "2", null, null, null }, new[] { "id", "name", "price", "seen" }.Select(c => result.Rows[1].Raw(c)));
            Assert.Equal(2, result.Rows.Count);
        }

        [Fact]
        public void WrongPasswordFailsWithTheServersMessage()
        {
            // '@', ':' and '/' in the password must not break the connection URI: the server itself refuses.
            Assert.False(database.Connect(TestSessions.PostgresParams(pass: "not@the:pass/word")));
            Assert.Contains("password authentication failed for user \"melsa\"", database.LastError());
        }

        [Fact]
        public void FailingStatementIsReportedAndTheConnectionGoesOn()
        {
            Open();
            var unknown = Stream("SELECT nosuch FROM " + schema + ".people;").Single().result;
            Assert.Equal(1, unknown.Status);
            Assert.Contains("column \"nosuch\" does not exist", unknown.Message);
            Assert.Equal(8, ((PositionedQueryResultInterface)unknown).ErrorPosition);

            // The statement fails after rows were streamed: the last batch carries the error.
            var late = Stream("SELECT 10 / (3 - x) AS q FROM generate_series(1, 5) x;");
            Assert.Equal(new[] { "5", "10" }, late.SelectMany(b => b.rows).Select(r => r.Raw("q")));
            Assert.Equal(1, late.Last().result.Status);
            Assert.Contains("division by zero", late.Last().result.Message);

            Assert.Equal("1", Run("SELECT 1 AS one;").Rows.Single().Raw("one"));
        }

        [Fact]
        public void FailedTransactionRollsBackAndLeavesTheConnectionUsable()
        {
            Open();
            Run("INSERT INTO " + schema + ".people (id, name) VALUES (1, 'Ann');");

            var (ok, error) = service.ProcessWithTransaction(new[]
            {
                new QueryParams("INSERT INTO " + schema + ".people (id, name) VALUES (2, 'Bo');"),
                new QueryParams("INSERT INTO " + schema + ".people (id, name) VALUES (1, 'Dup');"),
            });

            Assert.False(ok);
            Assert.Contains("duplicate key value violates unique constraint", error.Message);
            // Not "current transaction is aborted": the ROLLBACK ran, and took the first insert with it.
            Assert.Equal(new[] { "Ann" }, Run("SELECT name FROM " + schema + ".people ORDER BY id;").Rows.Select(r => r.Raw("name")));
        }

        [Fact]
        public void SidebarListsTheSchemaAndItsTablesViewsAndMaterializedViews()
        {
            Open();
            Run("CREATE VIEW " + schema + ".people_v AS SELECT id FROM " + schema + ".people; CREATE MATERIALIZED VIEW " + schema + ".people_mv AS SELECT id FROM " + schema + ".people;");

            service.ReloadData();

            Assert.Contains(service.Databases, d => d.Name == "shop");
            Assert.Contains(schema, service.Schemas);
            Assert.DoesNotContain("pg_catalog", service.Schemas);
            Assert.DoesNotContain("information_schema", service.Schemas);
            Assert.Equal(schema, service.SchemaName);
            Assert.Equal(new[] { ("people", "table"), ("people_mv", "materializedview"), ("people_v", "view") },
                service.Tables.Select(t => (t.Name, t.Type)).OrderBy(t => t.Name));
            // Tables and views are keyed by their oid.
            var oid = Run("SELECT '" + schema + ".people'::regclass::oid AS oid;").Rows.Single().Raw("oid");
            Assert.Equal(oid, service.Tables.Single(t => t.Name == "people").Oid);
        }

        [Fact]
        public void RowByRowStreamingDeliversEveryRowOfALargeResult()
        {
            Open();
            // libpq 15 has no chunked mode: the driver falls back to single-row mode.
            var batches = Stream("SELECT x AS v FROM generate_series(1, 5000) x;");

            Assert.Equal(new[] { (false, 4096), (true, 904) }, batches.Select(b => (b.finished, b.rows.Count)));
            Assert.Equal(Enumerable.Range(1, 5000).Select(i => i.ToString()), batches.SelectMany(b => b.rows).Select(r => r.Raw("v")));
            Assert.Equal(0, batches.Last().result.Status);
            Assert.Equal(5000, batches.Last().result.RecordsAffected);
        }

        [Fact]
        public void QuotesInValuesAreEscapedWithoutAnIdleConnection()
        {
            Open();
            database.Connection().IsBusy = true;
            var escaped = database.Escape("O'Brien");
            database.Connection().IsBusy = false;
            Assert.Equal("O'Brien", Run("SELECT '" + escaped + "' AS v;").Rows.Single().Raw("v"));
            Assert.Equal("O''Brien", new VEDatabase().Escape("O'Brien"));
            Assert.Equal("O''Brien", new RSDatabase().Escape("O'Brien"));
        }

        [Fact]
        public void UpsertIntoATableWithoutPrimaryKeyRuns()
        {
            Open();
            Run("CREATE TABLE " + schema + ".tags (name text, color text, UNIQUE (name, color)); INSERT INTO " + schema + ".tags VALUES ('a', 'red');");
            var columns = Run("SELECT name, color FROM " + schema + ".tags;").Columns;
            var item = new SQLItem("", schema, "tags", "table", database);

            Run(database.InsertRowsQuery(item, new List<List<string>> { new List<string> { "'a'", "'red'" } }, columns, SQLOnDuplicate.UPDATE).Single());

            Assert.Equal("1", Run("SELECT count(*) AS n FROM " + schema + ".tags;").Rows.Single().Raw("n"));
        }

        [Fact]
        public void StatisticsOfAViewFindTheViewInItsSchema()
        {
            Open();
            Run("CREATE VIEW " + schema + ".people_v AS SELECT id FROM " + schema + ".people;");

            var result = service.TableStatistic(new SQLItem("", schema, "people_v", "view", database));

            Assert.Equal("people_v", result.Rows.Single().Raw("name"));
        }

        [Fact]
        public void CommentOnAMaterializedViewIsSet()
        {
            Open();
            Run("CREATE MATERIALIZED VIEW " + schema + ".people_mv AS SELECT id FROM " + schema + ".people;");
            var item = new SQLItem("", schema, "people_mv", "materializedview", database) { EditedComment = "nightly" };

            Run(database.AlterTableCommentOnTableQuery(item).Single());

            Assert.Equal("nightly", Run("SELECT obj_description('" + schema + ".people_mv'::regclass, 'pg_class') AS c;").Rows.Single().Raw("c"));
        }

        [Fact]
        public void ReloadedMetadataForgetsTheLastForeignKeyDropped()
        {
            Open();
            Run("CREATE TABLE " + schema + ".orders (id integer PRIMARY KEY, person integer CONSTRAINT orders_person REFERENCES " + schema + ".people (id));");
            var oid = Run("SELECT '" + schema + ".orders'::regclass::oid AS oid;").Rows.Single().Raw("oid");
            // Redshift's driver, on the same server, loads foreign keys the same way.
            var redshift = new RSDatabase();
            Assert.True(redshift.Connect(TestSessions.PostgresParams()), redshift.LastError());
            try
            {
                var item = new SQLItem(oid, schema, "orders", "table", database);
                var redshiftItem = new SQLItem(oid, schema, "orders", "table", redshift);
                service.LoadTableMetaData(item);
                redshift.LoadTableForeignKey(redshiftItem);
                Assert.Equal("orders_person", Assert.Single(item.ForeignKeys).ConstraintName);
                Assert.Equal("orders_person", Assert.Single(redshiftItem.ForeignKeys).ConstraintName);

                Run("ALTER TABLE " + schema + ".orders DROP CONSTRAINT orders_person;");
                service.LoadTableMetaData(item);
                redshift.LoadTableForeignKey(redshiftItem);

                Assert.Empty(item.ForeignKeys);
                Assert.Empty(redshiftItem.ForeignKeys);
            }
            finally
            {
                redshift.Close();
            }
        }

        [Fact]
        public void BackupAndRestoreCommandsBuildWithoutTlsPaths()
        {
            // No TLS paths (null), as the test connection and Connect have them.
            var p = TestSessions.PostgresParams();
            var uri = "melsa:melsa-pass@127.0.0.1:54321/shop?sslmode=prefer";

            Assert.EndsWith("postgresql://" + uri, database.BackupDatabaseCommand(p, "melsa", "melsa-pass", "127.0.0.1", "54321", false, null, "shop", new List<string>(), "shop.dump", "15", false)[1]);
            Assert.Contains("postgresql://" + uri + " ", database.RestoreDatabaseCommand(p, "melsa", "melsa-pass", "127.0.0.1", "54321", false, null, "shop", new List<string>(), "shop.dump", "15", false)[1]);
            var redshift = new RSDatabase();
            Assert.EndsWith("postgres://" + uri, redshift.BackupDatabaseCommand(p, "melsa", "melsa-pass", "127.0.0.1", "54321", false, null, "shop", new List<string>(), "shop.dump", "15", false).Single());
            Assert.Contains("postgres://" + uri + " ", redshift.RestoreDatabaseCommand(p, "melsa", "melsa-pass", "127.0.0.1", "54321", false, null, "shop", new List<string>(), "shop.dump", "15", false).Single());
            var vertica = new VEDatabase();
            Assert.EndsWith("postgresql://" + uri, vertica.BackupDatabaseCommand(p, "melsa", "melsa-pass", "127.0.0.1", "54321", false, null, "shop", new List<string>(), "shop.dump", "15", false)[1]);
            Assert.Contains("postgresql://" + uri + " ", vertica.RestoreDatabaseCommand(p, "melsa", "melsa-pass", "127.0.0.1", "54321", false, null, "shop", new List<string>(), "shop.dump", "15", false)[1]);
        }

        [Fact]
        public void VerticaDriverLoadsTheForeignKeysOfATable()
        {
            Open();
            Run("CREATE TABLE " + schema + ".orders (id integer PRIMARY KEY, person integer REFERENCES " + schema + ".people (id) ON DELETE CASCADE);");
            var vertica = new VEDatabase();
            Assert.True(vertica.Connect(TestSessions.PostgresParams()), vertica.LastError());
            try
            {
                var item = new SQLItem("", schema, "orders", "table", vertica);
                vertica.LoadTableForeignKey(item);

                var key = Assert.Single(item.ForeignKeys);
                Assert.Equal((schema, "people", "id", schema, "orders", "person", "CASCADE"),
                    (key.ParentSchema, key.ParentName, key.ParentColumns.Single(), key.ChildSchema, key.ChildName, key.ChildColumns.Single(), key.OnDelete));

                // A reload after the last foreign key was dropped forgets it.
                Run("ALTER TABLE " + schema + ".orders DROP COLUMN person;");
                vertica.LoadTableForeignKey(item);
                Assert.Empty(item.ForeignKeys);
            }
            finally
            {
                vertica.Close();
            }
        }

        [Fact]
        public void VerticaConstraintsAreListedUnderTheirNames()
        {
            // The constraint list reads Vertica's own catalog (table_constraints, constraint_columns),
            // which the PostgreSQL test server lacks: the statement is checked. Its index_name is
            // the name that the drop and comment statements of a constraint row use.
            var query = new VEDatabase().TableIndexQuery(new SQLItem("45035996273704980", schema, "people", "table", new VEDatabase()));

            Assert.StartsWith("SELECT tc.constraint_name AS index_name,cc.column_name AS column_name,tc.constraint_type AS type FROM table_constraints tc", query);
        }

        [Fact]
        public void VerticaColumnRenamedWithANewNullabilityAndDefaultIsAlteredUnderItsNewName()
        {
            Open();
            var vertica = new VEDatabase();
            var people = new SQLItem("", schema, "people", "table", vertica);
            // The name column with the cells the Vertica structure tab lists.
            var name = Run("SELECT column_name::text AS column_name, data_type::text AS data_type, is_nullable::text AS is_nullable, column_default::text AS column_default FROM information_schema.columns WHERE table_schema = '" + schema + "' AND table_name = 'people' AND column_name = 'name';").Rows.Single();
            StructureEdit.Edit(people, RowType.Structure, name, "column_name", "full_name");
            StructureEdit.Edit(people, RowType.Structure, name, "is_nullable", "NO");
            StructureEdit.Edit(people, RowType.Structure, name, "column_default", "anon");

            foreach (var query in vertica.AlterItemQuery(people)) Run(query);

            var column = Run("SELECT is_nullable::text AS is_nullable, column_default::text AS column_default FROM information_schema.columns WHERE table_schema = '" + schema + "' AND table_name = 'people' AND column_name = 'full_name';").Rows.Single();
            Assert.Equal(("NO", "'anon'::text"), (column.Raw("is_nullable"), column.Raw("column_default")));
        }

        [Fact]
        public void VerticaCommentOnAMaterializedViewIsSet()
        {
            Open();
            Run("CREATE MATERIALIZED VIEW " + schema + ".people_mv AS SELECT id FROM " + schema + ".people;");
            var view = new SQLItem("", schema, "people_mv", "materializedview", new VEDatabase());
            view.UpdateComment("ids only");

            Run(view.Database.AlterTableCommentOnTableQuery(view).Single());

            Assert.Equal("ids only", Run("SELECT obj_description('" + schema + ".people_mv'::regclass, 'pg_class') AS c;").Rows.Single().Raw("c"));
        }
    }
}
