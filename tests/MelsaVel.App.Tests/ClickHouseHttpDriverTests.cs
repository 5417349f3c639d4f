/*
 * Runs one end-to-end check of the HTTP ClickHouse driver against a local server: connect, create
 * a database and table, insert rows, reload the sidebar lists, read the rows back, then query a
 * missing table. Each test instance owns its own database name, which Dispose drops before
 * shutting the service down.
 */
using System;
using System.Linq;
using MelsaVel.Source.Drivers.HTTPClickHouse;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The HTTP ClickHouse driver (DriverVersion 1: InitDatabase picks HTTPCHDatabase) against the
    /// ClickHouse stand-in on 127.0.0.1:8124 (stubs/ClickHouseServer over npm's chdb, tests/servers.sh).
    /// The connection is filled as FormClickHouse fills it.
    /// </summary>
    public class ClickHouseHttpDriverTests : IDisposable
    {
        /// <summary>
        /// A fresh suffix per instance keeps repeated or parallel runs from sharing a database.
        /// </summary>
        private readonly string db = "s2chh_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly DatabaseService service = new DatabaseService(new Connection
        {
            DriverName = "ClickHouse", DriverVersion = 1, DatabaseHost = "127.0.0.1", DatabasePort = "8124",
            DatabaseUser = "melsa", DatabasePassword = "melsa-pass", Database = "default",
        });

        public void Dispose()
        {
            // The null-conditional calls let Dispose run even when connecting failed, and IF
            // EXISTS covers a test that stopped before creating the database.
            service.database?.AvailableConnection()?.Execute(new QueryParams("DROP DATABASE IF EXISTS " + db + ";"));
            service.Shutdown();
        }

        [Fact]
        public void ConnectsListsDatabasesReadsRowsAndReportsTheServersError()
        {
            // LastError supplies the assertion's message if the connect fails.
            Assert.True(TestSessions.ConnectAsFilled(service), service.database.LastError());
            Assert.IsType<HTTPCHDatabase>(service.database);
            Assert.Matches(@"^ClickHouse \d+\.\d+\.\d+", service.database.ServerInfo());

            Assert.True(service.CreateDatabase(db, "", "").IsOk);
            TestSessions.Run(service, "CREATE TABLE " + db + ".people (id UInt32, name Nullable(String)) ENGINE = Memory;");
            TestSessions.Run(service, "INSERT INTO " + db + ".people VALUES (1, 'Zoë Ünal 東京'), (2, NULL);");

            // The sidebar, as the workspace opens the database: the server's databases and its tables.
            service.DatabaseName = db;
            // DatabaseName is set before the reload so the table list is this database's.
            service.ReloadData();
            Assert.Contains(db, service.Databases.Select(d => d.Name));
            Assert.Equal(new[] { ("people", "table") }, service.Tables.Select(t => (t.Name, t.Type)));

            var rows = TestSessions.Run(service, "SELECT id, name FROM " + db + ".people ORDER BY id;");
            Assert.Equal(new[] { "id", "name" }, rows.Columns.Select(c => c.Name));
            // Row 2's NULL must read back as null rather than an empty string, and row 1 checks
            // that non-ASCII text survives the round trip.
            Assert.Equal(new[] { ("1", "Zoë Ünal 東京"), ("2", null) }, rows.Rows.Select(r => (r.Raw("id"), r.Raw("name"))));

            var missing = service.ExecuteQuery(new QueryParams("SELECT * FROM " + db + ".nosuch;"));
            // Status 1 marks the failed query, whose message is the server's own error text.
            Assert.Equal(1, missing.Status);
            Assert.StartsWith("Code: 60. DB::Exception: Unknown table expression identifier '" + db + ".nosuch'", missing.Message);
        }
    }
}
