/*
 * Each test case gets a fresh instance, so a table name of its own, and works on the "shop"
 * database of the test server. Open creates a driver for the given name, records it for Dispose,
 * asserts that Connect succeeds and hands back its available connection. Dispose drops the table
 * and its view through the first driver opened, then closes every driver, including those whose
 * Connect failed. Each theory runs once per driver name, so both drivers must give the same
 * answers to the same SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The MariaDB and MySQL drivers against the MariaDB server the tests start (127.0.0.1:33061),
    /// as DatabaseService.InitDatabase creates them: SQLDriver.MariaDB gives MADatabase and
    /// SQLDriver.MySQL (DriverVersion 0) gives MSDatabase, both over libmariadb. Then Connect with
    /// the ConnectionParams the service builds, and the available connection's Execute.
    /// DatabaseService.Connect itself is not run: it asks for secrets and reports through WPF alerts.
    /// </summary>
    public class MariaDbDriverTests : IDisposable
    {
        /// <summary>
        /// "melsa_ma_" plus the first 12 hex digits of a hyphen-free GUID, so cases running one
        /// after another never meet each other's leftovers; the view adds "_v" and the foreign-key
        /// test's database adds "_db".
        /// </summary>
        private readonly string table = "melsa_ma_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Every driver created goes in here, connected or not, so that Dispose can close them all.
        /// </summary>
        private readonly List<DatabaseInterface> opened = new List<DatabaseInterface>();

        /// <summary>
        /// Any name but "MariaDB" gives MSDatabase; the theories only ever pass "MariaDB" and
        /// "MySQL".
        /// </summary>
        private static DatabaseInterface Create(string driver) => driver switch
        {
            "MariaDB" => new MelsaVel.Source.Drivers.MariaDB.MADatabase(),
            _ => new MelsaVel.Source.Drivers.MySQL.MSDatabase(),
        };

        private (DatabaseInterface, ConnectionInterface) Open(string driver)
        {
            var database = Create(driver);
            opened.Add(database);
            // LastError is the assertion's message, so a refused connect shows the server's own
            // text in the test output.
            Assert.True(database.Connect(TestSessions.MariaDbParams()), database.LastError());
            return (database, database.AvailableConnection());
        }

        public void Dispose()
        {
            // A case that opened no driver skips the drop. Both drops go in one Execute, as
            // several statements, and IF EXISTS keeps them harmless when a test never made the
            // view or the table.
            var c = opened.FirstOrDefault()?.AvailableConnection();
            c?.Execute(new QueryParams("DROP VIEW IF EXISTS " + table + "_v; DROP TABLE IF EXISTS " + table + ";"));
            // Closes failed connections as well as good ones.
            foreach (var database in opened) database.Close();
        }

        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void CreateInsertSelectReturnsColumnsAndRows(string driver)
        {
            var (_, c) = Open(driver);
            // Status 0 is success here; the bad-SQL test shows 1 for an error.
            Assert.Equal(0, c.Execute(new QueryParams("CREATE TABLE " + table + " (id INT PRIMARY KEY, name VARCHAR(50), price DECIMAL(8,2), note TEXT);")).Status);
            // The non-ASCII name checks that text comes back as the same UTF-8, and the NULL note
            // checks that SQL NULL reads back as null rather than "".
            Assert.Equal(0, c.Execute(new QueryParams("INSERT INTO " + table + " VALUES (1, 'Zoë 東京', 12.50, NULL), (2, 'Ann', -3.00, 'ok');")).Status);

            var result = c.Execute(new QueryParams("SELECT id, name, price, note FROM " + table + " ORDER BY id;"));

            Assert.Equal(0, result.Status);
            Assert.Equal(new[] { "id", "name", "price", "note" }, result.Columns.Select(col => col.Name));
            // The MYSQL_FIELD layout: the table name comes before the C unsigned long lengths, the
            // type after them (VARCHAR(50) in utf8mb4 is 200 bytes long).
            Assert.Equal(table, result.Columns[1].Org_Table);
            Assert.Equal(200, result.Columns[1].Size);
            Assert.Equal(DataType.MS_NEWDECIMAL, result.Columns[2].Type);
            // Raw gives every value as text, whatever its column type.
            Assert.Equal(new[] { "1", "2" }, result.Rows.Select(r => r.Raw("id")));
            Assert.Equal(new[] { "Zoë 東京", "Ann" }, result.Rows.Select(r => r.Raw("name")));
            // The decimal keeps its declared scale of 2: 12.50, not 12.5.
            Assert.Equal(new[] { "12.50", "-3.00" }, result.Rows.Select(r => r.Raw("price")));
            Assert.Equal(new[] { null, "ok" }, result.Rows.Select(r => r.Raw("note")));
        }

        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void QueryEditorStreamsCompactRowsInBatchesAfterTheColumns(string driver)
        {
            var (_, c) = Open(driver);
            c.Execute(new QueryParams("CREATE TABLE " + table + " (v INT, t VARCHAR(20));"));
            // seq_1_to_5000 is MariaDB's sequence engine, giving v from 1 to 5000; only v = 4098
            // gets a text, the rest NULL.
            c.Execute(new QueryParams("INSERT INTO " + table + " SELECT seq, IF(seq = 4098, 'Zoë 東京', NULL) FROM seq_1_to_5000;"));

            var batches = new List<(bool last, int rows, string first, string text)>();
            int columns = 0;
            c.Execute(new QueryParams("SELECT v, t FROM " + table + " ORDER BY v;") { UseCompactRows = true },
                (last, res) =>
                {
                    columns = Math.Max(columns, res.Columns.Count);
                    // One entry per callback: the last flag, its row count, and the first row's v
                    // and t (null when the batch is empty).
                    batches.Add((last, res.Rows.Count, res.Rows.FirstOrDefault()?.Raw("v"), res.Rows.FirstOrDefault()?.Raw("t")));
                });

            // The counts below add up to the 5000 rows: 1 (v 1) + 4096 (v 2 to 4097) + 903 (v 4098
            // to 5000), so the only non-NULL text opens the third batch. Math.Max keeps the
            // largest column count seen across callbacks.
            Assert.Equal(2, columns);
            // The first callback carries the columns and the first row, then batches of at most 4096
            // rows, then the last callback with none.
            Assert.Equal(new[] { (false, 1, "1", (string)null), (false, 4096, "2", null), (false, 903, "4098", "Zoë 東京"), (true, 0, null, null) }, batches);
        }

        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void WrongPasswordFailsWithTheServersError(string driver)
        {
            var database = Create(driver);
            opened.Add(database);

            // A wrong password makes Connect return false rather than throw, and LastError keeps
            // the server's refusal.
            Assert.False(database.Connect(TestSessions.MariaDbParams(pass: "not-the-pass")));
            Assert.Contains("Access denied for user 'melsa'@", database.LastError());
        }

        /// <summary>
        /// The SSL mode as the form saves it (0 PREFERRED, 1 DISABLED, 2 REQUIRED, ...). Against the
        /// server with TLS (33062, its certificate signed by itself): PREFERRED and REQUIRED connect
        /// over TLS without checking the certificate, DISABLED in plain text (ServerInfo names the TLS
        /// version only when it is on). Against the server without TLS (33061): PREFERRED and DISABLED
        /// connect, REQUIRED is refused.
        /// </summary>
        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void SslModeIsTheOneThePickedItemNames(string driver)
        {
            // Each tuple is port, saved SSL mode and whether ServerInfo should report TLS.
            foreach (var (port, mode, tls) in new[] { ("33062", 0, true), ("33062", 1, false), ("33062", 2, true),
                ("33061", 0, false), ("33061", 1, false), ("33061", 2, false) })
            {
                var database = Create(driver);
                opened.Add(database);
                // Host, port and SSL mode come first, then user, password and database "shop"; the
                // other arguments are left empty or zero.
                var ok = database.Connect(new ConnectionParams("127.0.0.1", port, mode, 0, new List<object>(), "", false,
                    "melsa", "melsa-pass", "shop", "", "", "", "", 0, new List<string>(), "", "", 0));
                // The only case of the six expected to fail: REQUIRED against the server without
                // TLS.
                if (port == "33061" && mode == 2)
                {
                    Assert.False(ok);
                    Assert.Contains("SSL is required", database.LastError());
                    continue;
                }
                Assert.True(ok, port + " mode " + mode + ": " + database.LastError());
                // Comparing whole tuples puts the port and mode in the failure message, so a
                // mismatch names its case.
                Assert.Equal((port, mode, tls), (port, mode, database.ServerInfo().Contains(" : TLS")));
            }
        }

        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void BadSqlIsReportedAndTheConnectionStaysUsable(string driver)
        {
            var (_, c) = Open(driver);

            // The misspelled keyword makes the server reject the statement.
            var bad = c.Execute(new QueryParams("SELEC 1;"));
            Assert.Equal(1, bad.Status);
            Assert.Contains("You have an error in your SQL syntax", bad.Message);

            // A later statement of several fails after the first one succeeded.
            var later = c.Execute(new QueryParams("SELECT 1; SELECT * FROM " + table + "_missing;"));
            // The whole Execute reports Status 1 even though its first statement returned a row.
            Assert.Equal(1, later.Status);
            Assert.Contains(table + "_missing' doesn't exist", later.Message);

            // The query editor's streamed path reports the error in its last callback.
            QueryResultInterface streamed = null;
            // Only the last callback is kept, since that is where the error arrives.
            c.Execute(new QueryParams("SELEC 2;") { UseCompactRows = true }, (last, res) => { if (last) streamed = res; });
            Assert.Equal(1, streamed.Status);
            Assert.Contains("You have an error in your SQL syntax", streamed.Message);

            // After three failures the same connection still runs a plain query and returns one
            // row.
            var good = c.Execute(new QueryParams("SELECT 3 AS n;"));
            Assert.Equal(0, good.Status);
            Assert.Equal("3", good.Rows.Single().Raw("n"));
        }

        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void SidebarListsTheDatabasesAndTheTablesAndViews(string driver)
        {
            var (database, c) = Open(driver);
            c.Execute(new QueryParams("CREATE TABLE " + table + " (id INT);"));
            c.Execute(new QueryParams("CREATE VIEW " + table + "_v AS SELECT id FROM " + table + ";"));

            Assert.Contains("shop", database.LoadDatabases().Select(d => d.Name));

            // The "Tables" section holds views as well as tables, told apart by Type; the filter
            // keeps only this case's two, while Assert.All checks that every member, not just
            // these, has schema "shop".
            var tables = database.LoadItems(c, "shop", "shop", false).Single(s => s.Title == "Tables").Members;
            Assert.Equal(new[] { (table, "table"), (table + "_v", "view") },
                tables.Where(t => t.Name.StartsWith(table)).Select(t => (t.Name, t.Type)));
            Assert.All(tables, t => Assert.Equal("shop", t.Schema));
        }

        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void ARowPageWithAnOffsetAndNoLimitReadsTheRest(string driver)
        {
            var (database, c) = Open(driver);
            c.Execute(new QueryParams("CREATE TABLE " + table + " (id INT PRIMARY KEY);"));
            c.Execute(new QueryParams("INSERT INTO " + table + " VALUES (1), (2), (3);"));

            // The 1 and -1 are the offset and the missing limit the test name speaks of: ordered
            // by id, row 1 is skipped and 2 and 3 come back.
            var result = c.Execute(database.SelectQuery(new SQLItem("", "shop", table, "table", database), null, 1, -1, "id", "", false, 0));

            Assert.Equal(0, result.Status);
            Assert.Equal(new[] { "2", "3" }, result.Rows.Select(r => r.Raw("id")));
        }

        [Theory]
        [InlineData("MariaDB")]
        [InlineData("MySQL")]
        public void AForeignKeyToAnotherDatabaseNamesItsParentTableAlone(string driver)
        {
            var (database, c) = Open(driver);
            var other = table + "_db";
            try
            {
                c.Execute(new QueryParams("CREATE DATABASE " + other + ";"));
                c.Execute(new QueryParams("CREATE TABLE " + other + ".parent (id INT PRIMARY KEY);"));
                // The foreign key points from this table in "shop" to a table in the other
                // database.
                Assert.Equal(0, c.Execute(new QueryParams("CREATE TABLE " + table + " (id INT, pid INT, CONSTRAINT " + table + "_fk FOREIGN KEY (pid) REFERENCES " + other + ".parent (id));")).Status);
                var item = new SQLItem("", "shop", table, "table", database);

                // LoadTableForeignKey fills item.ForeignKeys.
                database.LoadTableForeignKey(item);

                var key = item.ForeignKeys.Single();
                // The parent's database comes back in ParentSchema and ParentName is "parent"
                // alone, not "db.parent".
                Assert.Equal((other, "parent"), (key.ParentSchema, key.ParentName));
            }
            finally
            {
                // The child table goes first, since MySQL and MariaDB refuse to drop a parent
                // table a foreign key still points at; Dispose drops it again as a no-op.
                c.Execute(new QueryParams("DROP TABLE IF EXISTS " + table + ";"));
                c.Execute(new QueryParams("DROP DATABASE IF EXISTS " + other + ";"));
            }
        }
    }
}
