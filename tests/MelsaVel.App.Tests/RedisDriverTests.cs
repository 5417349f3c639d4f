/*
 * Tests the Redis driver by making an RDDatabase with Open and wrapping it in a DatabaseService
 * with Service, which sets the database and marks it connected without running the service's own
 * connect. Both helpers record what they make. For each connection still up, Dispose deletes the
 * s2redis keys in databases 9 and 10, then shuts every service down. Queries go through Run as
 * whole command text, while KeyList repeats the key list's count, fetch-query and callback
 * sequence. A few tests call the tokenizer, the quoting helper and UpdateRowQuery directly, with
 * no server involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MelsaVel.Source.Drivers.RedisDB;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The Redis driver against the real server on 127.0.0.1:63791, created as
    /// DatabaseService.InitDatabase creates it for a Redis connection (new RDDatabase, then Connect),
    /// and driven through the service's ExecuteQuery, LoadItems, CountTable and FetchRowQuery as the
    /// query editor, the sidebar and the key list call them. DatabaseService.Connect itself is not
    /// run: it asks for secrets, starts script gates and reloads through WPF windows and alerts.
    /// Keys start with "s2redis:" and live in databases 9 and 10; each test deletes its own.
    /// </summary>
    public class RedisDriverTests : IDisposable
    {
        private const string Port = "63791";
        private readonly List<RDDatabase> opened = new List<RDDatabase>();
        private readonly List<DatabaseService> services = new List<DatabaseService>();

        /// <summary>
        /// Host and port come first, user and password sit in the eighth and ninth positions, and
        /// every other setting is left empty or zero.
        /// </summary>
        private static ConnectionParams Params(string port, string user = "", string pass = "")
            => new ConnectionParams("127.0.0.1", port, 0, 0, null, "", false, user, pass, "", "", "", "", "", 0, null, "", "", 0);

        private RDDatabase Open()
        {
            var database = new RDDatabase();
            opened.Add(database);
            Assert.True(database.Connect(Params(Port)), database.LastError());
            return database;
        }

        private DatabaseService Service(RDDatabase database)
        {
            // Setting database and IsDisconnected here puts the service in its connected state
            // without DatabaseService.Connect.
            var service = new DatabaseService(new Connection { DriverName = "Redis" }) { database = database, IsDisconnected = false };
            services.Add(service);
            return service;
        }

        private static QueryResultInterface Run(DatabaseService service, string command)
            => service.ExecuteQuery(new QueryParams(command, QueryType.Data, "", null, QuerySyntax.Command));

        /// <summary>
        /// Takes column 0 of each row, so a reply with several elements yields one string per row.
        /// </summary>
        private static string[] Values(QueryResultInterface result) => result.Rows.Select(row => row.Raw(0)).ToArray();

        /// <summary>The key list as the table tab loads it: count, fetch query, then the rows as the callbacks hand them over.</summary>
        private static (List<Dictionary<string, string>> rows, QueryResultInterface last) KeyList(DatabaseService service, SQLItem item, string where)
        {
            // The table is counted first, in the table tab's order; the count itself is not
            // checked.
            service.CountTable(item);
            // The where text is the filter, such as "MATCH s2redis:m:*"; an empty one lists every
            // key.
            var query = service.FetchRowQuery(item, null, 0, 100, "", where, false);
            query.UseCompactRows = true;
            var rows = new List<Dictionary<string, string>>();
            QueryResultInterface last = null;
            // last is read as soon as ExecuteQuery returns, so the helper expects every callback,
            // the final one included, to have run by then; each batch row becomes a dictionary of
            // its four named fields.
            service.ExecuteQuery(query, (finished, res) =>
            {
                if (finished) { last = res; return; }
                rows.AddRange(res.Rows.Select(row => new[] { "key", "value", "type", "ttl" }.ToDictionary(name => name, name => row.Raw(name))));
            });
            return (rows, last);
        }

        public void Dispose()
        {
            foreach (var database in opened)
            {
                // A database whose connect failed has no connected client here and is skipped.
                var client = (database.Connection() as RDConnection)?.Pt;
                if (client == null || !client.IsConnected) continue;
                foreach (var db in new[] { 9, 10 })
                {
                    client.Select(db);
                    // KEYS replies with byte arrays, which are decoded as UTF-8 for DEL. A reply
                    // that is not an array counts as no keys, and DEL is skipped when there are
                    // none.
                    var keys = client.Call("KEYS", "s2redis:*") as object[] ?? new object[0];
                    if (keys.Length > 0) client.Call("DEL", keys.Select(k => System.Text.Encoding.UTF8.GetString((byte[])k)).ToArray());
                }
                client.Dispose();
            }
            foreach (var service in services) service.Shutdown();
        }

        [Fact]
        public void KeysSetInTheQueryEditorAreReadBackAndListedInTheSidebarAndKeyList()
        {
            var database = Open();
            // ServerInfo is "Redis" followed by a three-part version number.
            Assert.Matches(@"^Redis \d+\.\d+\.\d+$", database.ServerInfo());
            var service = Service(database);

            // The query editor: each text goes whole to the connection.
            foreach (var command in new[] { "SELECT 9", "SET s2redis:str \"hello world\"", "HSET s2redis:hash name Ann city Oslo", "RPUSH s2redis:list a b c" })
                Assert.Equal(0, Run(service, command).Status);
            Assert.Equal(new[] { "hello world" }, Values(Run(service, "GET s2redis:str")));
            // HGETALL comes back as one row per element, with field and value alternating in
            // insertion order.
            Assert.Equal(new[] { "name", "Ann", "city", "Oslo" }, Values(Run(service, "HGETALL s2redis:hash")));
            Assert.Equal(new[] { "a", "b", "c" }, Values(Run(service, "LRANGE s2redis:list 0 -1")));

            // The sidebar: one item per keyspace from INFO keyspace.
            service.LoadItems("Keyspace", "Keyspace", false);
            // The keyspace item's Oid is the database index as text, and its Name is "db" plus
            // that index.
            var keyspace = service.Tables.Single(item => item.Oid == "9");
            Assert.Equal("db9", keyspace.Name);

            // The key list of that keyspace: every key with its value, type and TTL, then the end.
            var (rows, last) = KeyList(service, keyspace, "");
            // Status 0 with an empty message marks a key list that ended without error.
            Assert.Equal((0, ""), (last.Status, last.Message));
            var byKey = rows.ToDictionary(row => row["key"]);
            // Keys are sorted before comparing, since a Redis scan does not promise an order.
            Assert.Equal(new[] { "s2redis:hash", "s2redis:list", "s2redis:str" }, byKey.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // A key with no expiry shows TTL -1, and the type is upper case.
            Assert.Equal(("hello world", "STRING", "-1"), (byKey["s2redis:str"]["value"], byKey["s2redis:str"]["type"], byKey["s2redis:str"]["ttl"]));
            Assert.Equal("HASH", byKey["s2redis:hash"]["type"]);
            // Hash and list values come as JSON text: an object mapping field to value, and an
            // array in list order.
            Assert.Equal(new Dictionary<string, string> { ["name"] = "Ann", ["city"] = "Oslo" },
                JsonSerializer.Deserialize<Dictionary<string, string>>(byKey["s2redis:hash"]["value"]));
            Assert.Equal("LIST", byKey["s2redis:list"]["type"]);
            Assert.Equal(new[] { "a", "b", "c" }, JsonSerializer.Deserialize<string[]>(byKey["s2redis:list"]["value"]));
        }

        [Fact]
        public void AFilteredKeyListReturnsOnlyMatchingKeys()
        {
            var service = Service(Open());
            Run(service, "SELECT 10");
            Run(service, "MSET s2redis:m:1 one s2redis:m:2 two s2redis:other x");

            // The keyspace item is built by hand, with Oid "10" for the database the keys were set
            // in.
            var (rows, last) = KeyList(service, new SQLItem("10", "Keyspace", "db10", "table", null), "MATCH s2redis:m:*");

            Assert.Equal((0, ""), (last.Status, last.Message));
            Assert.Equal(new[] { "s2redis:m:1", "s2redis:m:2" }, rows.Select(row => row["key"]).OrderBy(k => k, StringComparer.Ordinal));
        }

        [Fact]
        public void ACommandErrorIsAnErrorResultAndTheConnectionStaysUsable()
        {
            var database = Open();
            var service = Service(database);
            Run(service, "SELECT 9");
            Run(service, "SET s2redis:err v");

            var wrongType = Run(service, "HGET s2redis:err f");
            Assert.Equal(1, wrongType.Status);
            Assert.StartsWith("WRONGTYPE", wrongType.Message);
            var unknown = Run(service, "NOSUCHCOMMAND s2redis:err");
            Assert.Equal(1, unknown.Status);
            Assert.Contains("unknown command", unknown.Message);

            // The key list's path reports an error through its final callback.
            QueryResultInterface fetched = null;
            // An invalid cursor makes the Fetch path fail, and its callback's result carries
            // status 1.
            service.ExecuteQuery(new QueryParams("SCAN notacursor", QueryType.Fetch), (finished, res) => fetched = res);
            Assert.Equal(1, fetched.Status);

            // After three errors the same connection still reads the key and answers a ping.
            Assert.Equal(new[] { "v" }, Values(Run(service, "GET s2redis:err")));
            Assert.True(database.Ping());
        }

        [Fact]
        public void TheItemsKeyspaceIsSelectedBeforeItsCommand()
        {
            var service = Service(Open());
            Run(service, "SELECT 9");
            Run(service, "SET s2redis:db nine");
            Run(service, "SELECT 10");
            Run(service, "SET s2redis:db ten");

            // Each query carries a keyspace item whose Oid names the database to read, so the same
            // key gives a different value per item.
            QueryResultInterface Get(string oid) => service.ExecuteQuery(
                new QueryParams("GET s2redis:db", QueryType.Data, "", new SQLItem(oid, "Keyspace", "db" + oid, "table", null), QuerySyntax.Command));

            Assert.Equal(new[] { "nine" }, Values(Get("9")));
            Assert.Equal(new[] { "ten" }, Values(Get("10")));
            // An Oid that is no index is an error result, not a crash.
            Assert.Equal(1, Get("default").Status);
        }

        [Fact]
        public void AFailedConnectReportsWhyThroughLastError()
        {
            // A loopback port with nothing listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, and stopping the listener frees it again,
            // so a connect there is refused.
            listener.Start();
            var freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var refused = new RDDatabase();
            Assert.False(refused.Connect(Params(freePort.ToString())));
            Assert.Contains("refused", refused.LastError(), StringComparison.OrdinalIgnoreCase);

            // A login the server rejects (WRONGPASS) gets the app's wrong user/password message.
            var wrongUser = new RDDatabase();
            opened.Add(wrongUser);
            Assert.False(wrongUser.Connect(Params(Port, "s2redis-nobody", "wrong")));
            Assert.Equal("Redis: Wrong user name/password", wrongUser.LastError());
        }

        [Fact]
        public void QuotedArgumentsWithBackslashesReachTheServerAsTyped()
        {
            // Each value has a backslash, a trailing backslash or embedded quotes. Quoting it and
            // splitting the command again must give back the exact value as the third word.
            foreach (var value in new[] { @"C:\Program Files\app", @"C:\my dir\", "say \"hi\" now", @"it's a\" })
                Assert.Equal(new[] { "SADD", "s2redis:k", value }, RDWordTokenizer.SplitStringIntoQueries("SADD s2redis:k " + RDQuote.AddQuoteIfNeeded(value)));
        }

        [Fact]
        public void ASnippetKeepsItsBodyInTheWord()
        {
            // The placeholder ${1:key} stays one word, braces and colon included.
            Assert.Equal(new[] { "GET", "${1:key}" }, RDWordTokenizer.SplitStringIntoQueries("GET ${1:key}"));
        }

        [Fact]
        public void AnEditedSetValueThatIsNoJsonRemovesNoMember()
        {
            // Four raw columns are indexed 0 to 3, in the key list's order of key, value, type and
            // TTL.
            var columns = new[] { "key", "value", "type", "ttl" }.Select((name, i) => (ColumnInterface)new ColumnData(name, i, -1, -1, 0, DataType.RD_raw))
                .ToDictionary(column => column.Index);
            var data = new[] { "s2redis:set", "[\"a\",\"b\"]", "SET", "-1" };
            var row = new RowData(columns.Keys.ToDictionary(i => i, i => (FieldDataInterface)new FieldData { Data = data[i] }), columns);
            // The new value lacks its closing bracket, so it is not valid JSON.
            row.Update("value", "[\"a\", \"b\"");

            var queries = new RDDatabase().UpdateRowQuery(new SQLItem("9", "Keyspace", "db9", "table", null), row);

            // With the edited value unreadable, no SREM command is among the generated queries, so
            // no member of the set would be removed.
            Assert.DoesNotContain(queries, query => query.StartsWith("SREM"));
        }
    }
}
