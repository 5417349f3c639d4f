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
    /// The HTTP ClickHouse driver (DriverVersion 1: InitDatabase picks HTTPCHDatabase) against Debian's
    /// clickhouse-server 18.16 through the front of stubs/ClickHouseHttpFront on 127.0.0.1:8125
    /// (tests/servers.sh), which hands the driver's X-ClickHouse-Format and X-ClickHouse-Database
    /// headers on as the URL settings 18.16 reads. The connection is filled as FormClickHouse fills
    /// it. Not reached on 18.16: the sidebar's table list asks system.tables for its uuid column,
    /// which 18.16 does not have ("Unknown identifier: uuid"), so that list stays empty there.
    /// </summary>
    public class ClickHouseHttpDriverTests : IDisposable
    {
        private readonly string db = "s2chh_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly DatabaseService service = new DatabaseService(new Connection
        {
            DriverName = "ClickHouse", DriverVersion = 1, DatabaseHost = "127.0.0.1", DatabasePort = "8125",
            DatabaseUser = "melsa", DatabasePassword = "melsa-pass", Database = "default",
        });

        public void Dispose()
        {
            service.database?.AvailableConnection()?.Execute(new QueryParams("DROP DATABASE IF EXISTS " + db + ";"));
            service.Shutdown();
        }

        [Fact]
        public void ConnectsListsDatabasesReadsRowsAndReportsTheServersError()
        {
            Assert.True(TestSessions.ConnectAsFilled(service), service.database.LastError());
            Assert.IsType<HTTPCHDatabase>(service.database);
            Assert.Equal("ClickHouse 18.16.1", service.database.ServerInfo());

            Assert.True(service.CreateDatabase(db, "", "").IsOk);
            TestSessions.Run(service, "CREATE TABLE " + db + ".people (id UInt32, name Nullable(String)) ENGINE = Memory;");
            TestSessions.Run(service, "INSERT INTO " + db + ".people VALUES (1, 'Zoë Ünal 東京'), (2, NULL);");

            // The sidebar: the server's databases.
            service.ReloadData();
            Assert.Contains(db, service.Databases.Select(d => d.Name));

            var rows = TestSessions.Run(service, "SELECT id, name FROM " + db + ".people ORDER BY id;");
            Assert.Equal(new[] { "id", "name" }, rows.Columns.Select(c => c.Name));
            Assert.Equal(new[] { ("1", "Zoë Ünal 東京"), ("2", null) }, rows.Rows.Select(r => (r.Raw("id"), r.Raw("name"))));

            var missing = service.ExecuteQuery(new QueryParams("SELECT * FROM " + db + ".nosuch;"));
            Assert.Equal(1, missing.Status);
            Assert.Contains("Table " + db + ".nosuch doesn't exist", missing.Message);
        }
    }
}
