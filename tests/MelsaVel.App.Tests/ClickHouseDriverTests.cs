using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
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
    /// The ClickHouse driver against Debian's clickhouse-server 18.16 (HTTP 127.0.0.1:8124,
    /// tests/servers.sh), through the session the way DatabaseService.Connect's direct branch sets
    /// it up: the driver InitDatabase picks for SQLDriver.ClickHouse with DriverVersion 0 (new
    /// CHDatabase, over the ClickHouse.Ado stand-in), Connect with the ConnectionParams built from the
    /// connection, then the service's own ExecuteQuery, streamed as the query editor runs it.
    /// What 18.16 cannot reach: CHDatabase reads rows through ClickHouse.Client, which asks for the
    /// RowBinaryWithNamesAndTypes format that 18.16 does not have, so every row-returning statement
    /// (a SELECT, the server version, the sidebar's SHOW DATABASES and system.tables listings) fails
    /// there with "Unknown format RowBinaryWithNamesAndTypes"; the rows written are read back through
    /// ClickHouse's own HTTP interface instead. The HTTP driver (DriverVersion 1, HTTPCHDatabase) asks
    /// for JSONCompact by the X-ClickHouse-Format header, which 18.16 ignores (it answers
    /// TabSeparated); it is tested through a front that sets the format (ClickHouseHttpDriverTests).
    /// </summary>
    public class ClickHouseDriverTests : IDisposable
    {
        private const string HttpUrl = "http://127.0.0.1:8124/";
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
            // Connect already read the version (a failure on 18.16): the connection must be free again.
            var created = Bounded(() => database.CreateDatabase(db, "", ""));
            Assert.True(created.IsCompleted, "CREATE DATABASE never finished");
            Assert.True(created.Result.IsOk, created.Result.Message);
            opened = true;
        }

        /// <summary>
        /// A statement the way the query editor runs it: streamed, compact rows, until the finished
        /// call. A connection whose lock a failure kept would never finish: the wait is bounded.
        /// </summary>
        private List<(bool finished, QueryResultInterface result)> Stream(string sql)
        {
            var batches = new List<(bool, QueryResultInterface)>();
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            service.ExecuteQuery(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command) { UseCompactRows = true },
                (finished, result) =>
                {
                    lock (batches) batches.Add((finished, result));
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

        /// <summary>Reads through ClickHouse's own HTTP interface (TabSeparated), past the driver.</summary>
        private static string ServerSide(string sql)
        {
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, HttpUrl) { Content = new StringContent(sql) };
            request.Headers.Add("X-ClickHouse-User", "melsa");
            request.Headers.Add("X-ClickHouse-Key", "melsa-pass");
            using var response = http.Send(request);
            return response.Content.ReadAsStringAsync().Result;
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
        public void CreateAndInsertRunThroughTheEditorsStreamAndReachTheServer()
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

            Assert.Equal("1\tZoë Ünal 東京\t12.50\t2026-03-04\n2\t\\N\t\\N\t\\N\n",
                ServerSide("SELECT id, name, price, seen FROM " + db + ".people ORDER BY id"));
        }

        [Fact]
        public void WrongPasswordFailsWithTheServersMessage()
        {
            Assert.False(database.Connect(Params("not-the-pass")));
            Assert.Contains("Wrong password for user melsa", database.LastError());
        }

        [Fact]
        public void FailingStatementIsReportedAndTheConnectionGoesOn()
        {
            Open();
            // Streamed, as the editor runs it.
            var streamed = Stream("SELEC 1;").Single();
            Assert.True(streamed.finished);
            Assert.Equal(1, streamed.result.Status);
            Assert.Contains("Syntax error: failed at position 1", streamed.result.Message);

            // Through the plain call the screens use.
            var plain = Run("INSERT INTO " + db + ".nosuch VALUES (1);");
            Assert.Equal(1, plain.Status);
            Assert.Contains("Table " + db + ".nosuch doesn't exist", plain.Message);

            // Each failure gave the connection's lock back: the next statements run.
            Assert.Equal(0, Run("CREATE TABLE " + db + ".after (id UInt8) ENGINE = Memory;").Status);
            Assert.Equal(0, Stream("INSERT INTO " + db + ".after VALUES (7);").Single().result.Status);
            Assert.Equal("7\n", ServerSide("SELECT id FROM " + db + ".after"));
        }
    }
}
