using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.ClickHouse;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The ClickHouse driver against the ClickHouse stand-in (HTTP 127.0.0.1:8124, stubs/ClickHouseServer
    /// over npm's chdb, started by tests/servers.sh), through the session the way DatabaseService.Connect's
    /// direct branch sets it up: the driver InitDatabase picks for SQLDriver.ClickHouse with DriverVersion 0
    /// (new CHDatabase, over the ClickHouse.Ado stand-in and ClickHouse.Client), Connect with the
    /// ConnectionParams built from the connection, then the service's own ExecuteQuery, streamed as the
    /// query editor runs it, and ReloadData as the workspace loads the sidebar of the database it opens.
    /// </summary>
    public class ClickHouseDriverTests : IDisposable
    {
        private readonly string db = "s2ch_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly DatabaseService service = new DatabaseService(new Connection { DriverName = "ClickHouse", DriverVersion = 0 });
        private readonly CHDatabase database = new CHDatabase();
        private bool opened;

        private static ConnectionParams Params(string password) =>
            new ConnectionParams("127.0.0.1", "8124", 0, 0, null, "", false, "melsa", password, "default", "", "", "", "", 0, null, "", "", 0);

        /// <summary>Connects, hands the driver to the session, and makes this test's database (the create-database dialog's call).</summary>
        private void Open()
        {
            Assert.True(database.Connect(Params("melsa-pass")), database.LastError());
            service.database = database;
            // Connect already read the version: the connection must be free again.
            var created = Bounded(() => database.CreateDatabase(db, "", ""));
            Assert.True(created.IsCompleted, "CREATE DATABASE never finished");
            Assert.True(created.Result.IsOk, created.Result.Message);
            opened = true;
        }

        /// <summary>
        /// A statement the way the query editor runs it: streamed, compact rows, until the finished
        /// call, each call's rows taken as it comes (the driver hands the next rows in the same
        /// result). A connection whose lock a failure kept would never finish: the wait is bounded.
        /// </summary>
        private List<(bool finished, QueryResultInterface result, List<RowInterface> rows)> Stream(string sql)
        {
            var batches = new List<(bool, QueryResultInterface, List<RowInterface>)>();
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            service.ExecuteQuery(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command) { UseCompactRows = true },
                (finished, result) =>
                {
                    lock (batches) batches.Add((finished, result, result.Rows.ToList()));
                    if (finished) done.TrySetResult(true);
                });
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(10)), "the statement never finished: " + sql);
            lock (batches) return batches.ToList();
        }

        /// <summary>A statement through the session's plain ExecuteQuery, bounded the same way.</summary>
        private QueryResultInterface Run(string sql)
        {
            var run = Bounded(() => service.ExecuteQuery(new QueryParams(sql)));
            Assert.True(run.IsCompleted, "the statement never finished: " + sql);
            return run.Result;
        }

        /// <summary>Runs on another thread and waits at most 10 s (WhenAny: Wait could run it inline, unbounded).</summary>
        private static Task<T> Bounded<T>(Func<T> work)
        {
            var run = Task.Run(work);
            Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10))).Wait();
            return run;
        }

        public void Dispose()
        {
            if (opened)
            {
                // Bounded too: a connection whose lock a failure kept would block the drop.
                Bounded(() => database.DropDatabase(db));
            }
            database.Close();
            service.Shutdown();
        }

        [Fact]
        public void CreateInsertAndSelectRunThroughTheEditorsStream()
        {
            Open();
            var create = Stream("CREATE TABLE " + db + ".people (id UInt32, name Nullable(String), price Nullable(Decimal(8, 2)), seen Nullable(Date)) ENGINE = MergeTree ORDER BY id;");
            Assert.Equal(0, create.Single().result.Status);
            Assert.True(create.Single().finished);

            var insert = Stream("INSERT INTO " + db + ".people VALUES (1, 'Zoë Ünal 東京', 12.5, '2026-03-04'), (2, NULL, NULL, NULL);");
            var done = insert.Single();
            Assert.True(done.finished);
            Assert.Equal(0, done.result.Status);
            Assert.Equal("Ok", done.result.Message);

            var select = Stream("SELECT id, name, price, seen FROM " + db + ".people ORDER BY id;");
            Assert.True(select.Last().finished);
            Assert.All(select, batch => Assert.Equal(0, batch.result.Status));
            var result = select.Last().result;
            Assert.Equal(new[] { "id", "name", "price", "seen" }, result.Columns.Select(c => c.Name));
            var rows = select.SelectMany(batch => batch.rows).Select(r => (r.Raw("id"), r.Raw("name"), r.Raw("price"), r.Raw("seen")));
            Assert.Equal(new[] { ("1", "Zoë Ünal 東京", "12.50", "2026-03-04"), ("2", null, null, null) }, rows);
        }

        /// <summary>The sidebar, as the workspace opens a database: its tables through the driver's table list.</summary>
        [Fact]
        public void SidebarListsTheOpenedDatabasesTables()
        {
            Open();
            Assert.Equal(0, Run("CREATE TABLE " + db + ".orders (id UInt32) ENGINE = MergeTree ORDER BY id;").Status);
            Assert.Equal(0, Run("CREATE VIEW " + db + ".big_orders AS SELECT id FROM " + db + ".orders WHERE id > 10;").Status);
            service.DatabaseName = db;
            service.ReloadData();
            Assert.Contains(db, service.Databases.Select(d => d.Name));
            Assert.Equal(new[] { ("big_orders", "view"), ("orders", "table") }, service.Tables.Select(t => (t.Name, t.Type)));
        }

        [Fact]
        public void WrongPasswordFailsWithTheServersMessage()
        {
            Assert.False(database.Connect(Params("not-the-pass")));
            Assert.Contains("melsa: Authentication failed: password is incorrect", database.LastError());
        }

        [Fact]
        public void FailingStatementIsReportedAndTheConnectionGoesOn()
        {
            Open();
            // Streamed, as the editor runs it.
            var streamed = Stream("SELEC 1;").Single();
            Assert.True(streamed.finished);
            Assert.Equal(1, streamed.result.Status);
            Assert.StartsWith("Code: 62. DB::Exception: Syntax error: failed at position 1 (SELEC)", streamed.result.Message);

            // Through the plain call the screens use.
            var plain = Run("INSERT INTO " + db + ".nosuch VALUES (1);");
            Assert.Equal(1, plain.Status);
            Assert.StartsWith("Code: 60. DB::Exception: Table " + db + ".nosuch does not exist. (UNKNOWN_TABLE)", plain.Message);

            // Each failure gave the connection's lock back: the next statements run.
            Assert.Equal(0, Run("CREATE TABLE " + db + ".after (id UInt8) ENGINE = Memory;").Status);
            Assert.Equal(0, Stream("INSERT INTO " + db + ".after VALUES (7);").Single().result.Status);
            Assert.Equal("7", Stream("SELECT id FROM " + db + ".after;").SelectMany(batch => batch.rows).Single().Raw("id"));
        }
    }
}
