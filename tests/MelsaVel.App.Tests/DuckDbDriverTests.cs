using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DuckDB.NET.Data;
using MelsaVel.Source.Drivers.DuckDB;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// A test that needs DuckDB's native library (DuckDB.NET.Data.Full ships it for linux-x64 and
    /// linux-arm64): it skips, saying why, when the library cannot load on this machine.
    /// </summary>
    public sealed class DuckDbFactAttribute : FactAttribute
    {
        /// <summary>
        /// The static initializer probes once per process, and every attribute instance reuses the
        /// outcome.
        /// </summary>
        private static readonly string Missing = Probe();

        public DuckDbFactAttribute()
        {
            if (Missing != null)
                Skip = Missing;
        }

        private static string Probe()
        {
            try
            {
                // An in-memory database loads the native library without creating any file.
                using var probe = new DuckDBConnection("DataSource=:memory:");
                probe.Open();
                return null;
            }
            catch (Exception e)
            {
                return "DuckDB's native library cannot load on " + RuntimeInformation.RuntimeIdentifier + " (" + RuntimeInformation.ProcessArchitecture + "): " + e.Message;
            }
        }
    }

    /// <summary>
    /// The DuckDB driver on a temp-file database, as DatabaseService.InitDatabase picks it for
    /// SQLDriver.DuckDB (new DUDatabase) and Connect's direct branch opens it (the file path as the
    /// host, the connection form's "read_only" as DatabaseType), then the service's own ExecuteQuery
    /// (plain, and streamed with compact rows as the query editor runs it), ReloadData,
    /// LoadTableMetaData and FetchRowQuery. DatabaseService.Connect itself is not run: it asks for
    /// secrets and starts script gates through WPF windows, and on failure shows a WPF alert.
    /// </summary>
    public class DuckDbDriverTests : IDisposable
    {
        /// <summary>
        /// The stem names the temp files. Through the file name it also becomes the catalog in
        /// FetchRowQuery's SQL and the name of the parquet file's view.
        /// </summary>
        private readonly string stem = "melsavel-du-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "DuckDB" });
        private readonly List<DUDatabase> opened = new List<DUDatabase>();

        private string TempFile(string extension) => Path.Combine(Path.GetTempPath(), stem + extension);

        private static ConnectionParams Params(string host, string databaseType = "") =>
            new ConnectionParams(host, "0", 0, 0, null, "", false, "", "", "", "", "", "", "", 0, null, databaseType, "", 0);

        /// <summary>A new driver connected to host, handed to the session.</summary>
        private DUDatabase Open(string host, string databaseType = "")
        {
            var database = new DUDatabase();
            // The driver is recorded before Connect, so Dispose closes it even when the connect
            // assertion fails.
            opened.Add(database);
            Assert.True(database.Connect(Params(host, databaseType)), database.LastError());
            // The service always runs on the most recently opened driver.
            service.database = database;
            return database;
        }

        private DUDatabase Open() => Open(TempFile(".duckdb"));

        /// <summary>A query the way the query editor runs it: streamed, compact rows; each batch keeps the rows it carried.</summary>
        private List<(bool finished, QueryResultInterface result, List<RowInterface> rows)> Stream(string sql)
        {
            var batches = new List<(bool, QueryResultInterface, List<RowInterface>)>();
            service.ExecuteQuery(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command) { UseCompactRows = true, CaptureServerMessages = true },
                (finished, result) => batches.Add((finished, result, result.Rows.ToList())));
            return batches;
        }

        private QueryResultInterface Run(string sql) => TestSessions.Run(service, sql);

        public void Dispose()
        {
            foreach (var database in opened)
                database.Close();
            service.Shutdown();
            // File.Delete does nothing for a missing file, so every possible leftover is listed.
            // The drivers are closed first.
            foreach (var extension in new[] { ".duckdb", ".duckdb.wal", ".parquet", ".missing" })
                File.Delete(TempFile(extension));
        }

        [DuckDbFact]
        public void CreateInsertSelectStreamsColumnsAndRows()
        {
            Open();
            Run("CREATE TABLE people (id INTEGER PRIMARY KEY, name VARCHAR, price DECIMAL(8,2), born DATE, seen TIMESTAMP, tags VARCHAR[], spot STRUCT(x INTEGER, label VARCHAR));");
            Run("INSERT INTO people VALUES (1, 'Zoë Ünal 東京', 12.5, '2026-03-04', '2026-03-04 05:06:07.25', ['a', NULL, 'ç'], {'x': 3, 'label': 'ß'}), (2, NULL, NULL, NULL, NULL, NULL, NULL);");

            var batches = Stream("SELECT * FROM people ORDER BY id;");

            // The columns come first with no rows, then the rows, then the finishing call.
            Assert.Equal(new[] { (false, 0), (false, 2), (true, 0) }, batches.Select(b => (b.finished, b.rows.Count)));
            var result = batches.Last().result;
            Assert.Equal(0, result.Status);
            var names = new[] { "id", "name", "price", "born", "seen", "tags", "spot" };
            Assert.Equal(names, result.Columns.Select(c => c.Name));
            Assert.Equal(new[] { DataType.Du_Integer, DataType.Du_Varchar, DataType.Du_Decimal, DataType.Du_Date, DataType.Du_Timestamp, DataType.Du_List, DataType.Du_Struct },
                result.Columns.Select(c => c.Type));
            var rows = batches[1].rows;
            // DECIMAL(8,2) keeps two places (12.5 shows as 12.50), timestamps show six fractional
            // digits, and a NULL inside a list shows as <null>.
            Assert.Equal(new[] { "1", "Zoë Ünal 東京", "12.50", "2026-03-04", "2026-03-04 05:06:07.250000", "[\"a\", <null>, \"ç\"]", "{\"x\":3,\"label\":\"ß\"}" },
                names.Select(n => rows[0].Raw(n)));
            // A NULL column value reads as null, not as an empty string.
            Assert.Equal(new[] { "2", null, null, null, null, null, null }, names.Select(n => rows[1].Raw(n)));
        }

        [DuckDbFact]
        public void LargeResultArrivesInBatchesOf4096Rows()
        {
            Open();
            var batches = Stream("SELECT range AS v FROM range(5000);");

            // The 5000 rows split as 4096 + 904, between the column call and the finishing call.
            Assert.Equal(new[] { (false, 0), (false, 4096), (false, 904), (true, 0) }, batches.Select(b => (b.finished, b.rows.Count)));
            Assert.Equal(Enumerable.Range(0, 5000).Select(i => i.ToString()), batches.SelectMany(b => b.rows).Select(r => r.Raw("v")));
        }

        [DuckDbFact]
        public void FailingStatementIsReportedAndTheConnectionGoesOn()
        {
            Open();
            Run("CREATE TABLE t (id INTEGER PRIMARY KEY, n VARCHAR); INSERT INTO t VALUES (1, 'a');");

            // Streamed: one finishing call carries the error.
            var parse = Stream("SELEC 1;");
            // A statement that fails to parse sends no column call, only the finishing one.
            Assert.True(parse.Single().finished);
            Assert.Equal(1, parse.Single().result.Status);
            Assert.Contains("Parser Error: syntax error at or near \"SELEC\"", parse.Single().result.Message);

            // Plain (the sidebar's and the metadata loads' form): the engine's constraint error.
            var duplicate = service.ExecuteQuery(new QueryParams("INSERT INTO t VALUES (1, 'dup');"));
            Assert.Equal(1, duplicate.Status);
            Assert.Contains("Duplicate key \"id: 1\" violates primary key constraint", duplicate.Message);
            Assert.Empty(duplicate.Rows);

            // The connection still answers after both errors, and the failed insert left the first
            // row unchanged.
            Assert.Equal(new[] { "a" }, Run("SELECT n FROM t;").Rows.Select(r => r.Raw("n")));
        }

        [DuckDbFact]
        public void SidebarListsSchemasTablesAndViewsAndOpensATableByItsKey()
        {
            Open();
            Run("CREATE SCHEMA shop; CREATE TABLE shop.items (k INTEGER PRIMARY KEY, v VARCHAR); CREATE VIEW shop.items_v AS SELECT k FROM shop.items; INSERT INTO shop.items VALUES (2, 'two'), (1, 'one');");

            service.ReloadData();

            Assert.Contains("main", service.Schemas);
            Assert.Contains("shop", service.Schemas);
            // main is listed as a schema although it holds nothing here. Only shop's table and
            // view become items.
            Assert.Equal(new[] { ("shop", "items", "table"), ("shop", "items_v", "view") },
                service.Tables.Select(t => (t.Schema, t.Name, t.Type)));

            // Opening the table: its key comes from DESCRIBE, the rows by the catalog-qualified name in key order.
            var item = service.Tables.Single(t => t.Name == "items");
            service.LoadTableMetaData(item);
            Assert.Equal(new[] { "k" }, item.Primary);
            var query = service.FetchRowQuery(item, null, 0, 100, "", "", false);
            // Offset 0 and limit 100 come from FetchRowQuery's arguments. The rows were inserted
            // as 2 then 1 and come back in key order.
            Assert.Equal("SELECT * FROM \"" + stem + "\".\"shop\".\"items\" ORDER BY \"k\" LIMIT 100 OFFSET 0;", query.Raw);
            Assert.Equal(new[] { "one", "two" }, Run(query.Raw).Rows.Select(r => r.Raw("v")));
        }

        [DuckDbFact]
        public void OpenedTableKeepsItsNotNullColumnsAndForeignKeys()
        {
            var database = Open();
            Run("CREATE TABLE owners (id INTEGER PRIMARY KEY); CREATE TABLE pets (id INTEGER PRIMARY KEY, name VARCHAR NOT NULL, owner INTEGER REFERENCES owners(id));");
            service.ReloadData();
            var pets = service.Tables.Single(t => t.Name == "pets");
            service.LoadTableMetaData(pets);

            var key = Assert.Single(pets.ForeignKeys);
            Assert.Equal(("owners", "id", "owner"), (key.ParentName, string.Join(",", key.ParentColumns), string.Join(",", key.ChildColumns)));

            var creation = database.TableCreationStatement(pets, service.FetchItemDefinition(pets), false);
            Assert.Contains("\"name\" VARCHAR NOT NULL", Assert.Single(creation));
            // The foreign key is not written onto the owner column's line.
            Assert.Contains("\"owner\" INTEGER,", creation[0]);
        }

        [DuckDbFact]
        public void TimeWithZoneShowsTheTimeOfDayAndTheOffset()
        {
            Open();
            var rows = Run("SELECT t FROM (VALUES (1, TIMETZ '12:34:56.789+02:00'), (2, TIMETZ '01:02:03-05:30')) v(k, t) ORDER BY k;").Rows;
            Assert.Equal(new[] { "12:34:56.789000+02:00", "01:02:03.000000-05:30" }, rows.Select(r => r.Raw("t")));
        }

        [DuckDbFact]
        public void ReadOnlyFileIsReadButRefusesWrites()
        {
            var writer = Open();
            Run("CREATE TABLE t (id INTEGER); INSERT INTO t VALUES (1);");
            // The writer is closed so that the read-only open is the only connection to the file.
            writer.Close();

            Open(TempFile(".duckdb"), "read_only");

            var insert = service.ExecuteQuery(new QueryParams("INSERT INTO t VALUES (2);"));
            Assert.Equal(1, insert.Status);
            Assert.Contains("attached in read-only mode", insert.Message);
            Assert.Equal(new[] { "1" }, Run("SELECT id FROM t;").Rows.Select(r => r.Raw("id")));
        }

        [DuckDbFact]
        public void ParquetFileOpensAsAViewNamedAfterIt()
        {
            var writer = Open();
            Run("COPY (SELECT 1 AS id, 'Zoë' AS name) TO '" + TempFile(".parquet") + "' (FORMAT parquet);");
            writer.Close();

            Open(TempFile(".parquet"));

            Assert.Equal(new[] { "Zoë" }, Run("SELECT name FROM \"" + stem + "\";").Rows.Select(r => r.Raw("name")));
            service.ReloadData();
            Assert.Equal(new[] { (stem, "view") }, service.Tables.Select(t => (t.Name, t.Type)));
        }

        [DuckDbFact]
        public void MissingFileOrNoHostIsRefusedWithTheReason()
        {
            // Read-only does not create the file: DuckDB's own error comes back through LastError.
            var missing = new DUDatabase();
            Assert.False(missing.Connect(Params(TempFile(".missing"), "read_only")));
            Assert.Contains("database does not exist", missing.LastError());
            // The failed read-only connect leaves no file behind.
            Assert.False(File.Exists(TempFile(".missing")));

            // A missing parquet file fails while its view is made.
            var parquet = new DUDatabase();
            Assert.False(parquet.Connect(Params(TempFile(".parquet"))));
            Assert.Contains("No files found that match the pattern", parquet.LastError());

            var blank = new DUDatabase();
            Assert.False(blank.Connect(Params(" ")));
            // A blank host gets the driver's generic message, not an engine error.
            Assert.Equal("Can't connect to database", blank.LastError());
        }
    }
}
