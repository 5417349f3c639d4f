using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// What a coding agent does through the app's MCP server with a saved connection: the query
    /// and table tools, and the rules they rest on. A tool that opens the connection
    /// (open_connection, execute_query, execute_read_query, list_tables, describe_table) gets its
    /// session from a workspace tab (MCPConnectionBridge.SessionAsync: ConnectionSession.OpenWorkspace
    /// shows a WorkspaceWindow, and the query runs in WorkspaceController.ExecuteMCPQueriesWithSafeModeAsync);
    /// that WPF step cannot run here. Over HTTP the tests go up to it; the session's own work is
    /// run from the step below it, the workspace's DatabaseService for the saved connection.
    /// </summary>
    [Collection("Saved connections")]
    public class McpToolsTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        private readonly McpServerFixture server;
        private readonly string file = Path.Combine(Path.GetTempPath(), "melsavel-mcptools-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly List<Connection> saved = new List<Connection>();
        private readonly List<Guid> tokens = new List<Guid>();
        private DatabaseService service;

        public McpToolsTests(McpServerFixture server)
        {
            this.server = server;
        }

        public void Dispose()
        {
            service?.Shutdown();
            service?.Queue.Enqueue(() => { }).Wait(Wait);
            foreach (Guid token in tokens) MCPServerManager.Shared.TokenStore?.Delete(token, false);
            File.Delete(file);
        }

        /// <summary>A SQLite file with this test's table, made with the driver, saved as the connection form saves it.</summary>
        private async Task<Guid> SaveSqliteConnectionAsync()
        {
            var driver = new SLDatabase();
            Assert.True(driver.Connect(TestSessions.SqliteParams(file)), driver.LastError());
            var c = driver.AvailableConnection();
            Assert.Equal(0, c.Execute(new QueryParams("CREATE TABLE mcp_people (id INTEGER PRIMARY KEY, name TEXT NOT NULL);")).Status);
            Assert.Equal(0, c.Execute(new QueryParams("INSERT INTO mcp_people (id, name) VALUES (1, 'Ann'), (2, 'Zoë');")).Status);
            driver.Close();

            // Filled as the form fills a new connection (FormConnection also sets the credential
            // file's key in the Credential Manager stand-in), then pointed at the SQLite file.
            var connection = ConnectionStoreTests.FormConnection();
            connection.Name = "mcp tools sqlite";
            connection.DriverName = "SQLite";
            connection.DatabaseHost = file;
            connection.DatabasePort = connection.DatabaseUser = connection.Database = "";
            connection.IsOverSSH = 0;
            connection.ServerHost = connection.ServerPort = "";
            connection.TlsKeyPaths = new List<object>();
            connection.DatabasePassword = connection.ServerPassword = "";
            connection.InitData(connection.BuildRaw(), connection.SourceID);
            ConnectionService.CreateConnection(connection);
            await ConnectionService.FlushConnectionCredentialAsync(connection);
            saved.Add(connection);
            return MCPConnectionResolver.UuidFor(connection);
        }

        private async Task<string> SessionAsync(string token)
        {
            var (response, body) = await server.PostAsync(
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-11-25\",\"capabilities\":{},\"clientInfo\":{\"name\":\"tests\",\"version\":\"1\"}}}",
                token, null);
            Assert.True(response.StatusCode == HttpStatusCode.OK, body.ToString());
            string session = response.Headers.GetValues("Mcp-Session-Id").Single();
            await server.PostAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", token, session);
            return session;
        }

        private async Task<JsonElement> CallAsync(string token, string session, string tool, string arguments)
        {
            var (_, body) = await server.PostAsync(
                "{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + arguments + "}}",
                token, session);
            return body;
        }

        private static (int Code, string Message) Error(JsonElement body)
        {
            Assert.True(body.TryGetProperty("error", out JsonElement error), body.ToString());
            return (error.GetProperty("code").GetInt32(), error.GetProperty("message").GetString());
        }

        private string Token(TokenPermissions permissions, ConnectionAccess access)
        {
            var (token, plaintext) = MCPServerManager.Shared.TokenStore.Generate("mcp tools test", permissions, access);
            tokens.Add(token.Id);
            return plaintext;
        }

        /// <summary>
        /// The agent's read on a saved connection, from the step below the workspace window: the
        /// id the tools take resolves to the saved connection (SessionAsync's ConnectionFor), its
        /// clone is opened as the workspace opens it (new DatabaseService, Init(true) on the
        /// service's queue), the read script is classified safe on that session
        /// (ClassifyQueryAsync) and split into the statements ExecuteMCPQueries runs one by one
        /// on the session, each giving its rows. (list_tables and describe_table go on to
        /// ChatTableTools, which reads Application.Current: WPF, not reachable here.)
        /// </summary>
        [Fact]
        public async Task SavedConnectionOpenedForTheToolsRunsAReadScript()
        {
            Guid id = await SaveSqliteConnectionAsync();
            Connection found = MCPConnectionResolver.ConnectionFor(id);
            Assert.Equal(saved[0].ID, found.ID);

            service = new DatabaseService(MCPConnectionResolver.Clone(found));
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            service.DatabaseConnect += ok => connected.TrySetResult(ok);
            bool ok = false;
            await service.Queue.Enqueue(async () => { ok = await service.Init(true); }).WaitAsync(Wait);
            Assert.True(ok && await connected.Task.WaitAsync(Wait));
            Assert.True(SpinWait.SpinUntil(() => service.ItemModelVersion > 0, Wait));

            const string query = "SELECT name FROM mcp_people WHERE id = 2; SELECT count(*) AS n FROM mcp_people;";
            Assert.Equal(QueryTier.Safe, QueryClassifier.ClassifyTier(query, service).Tier);
            var (statements, single) = QueryClassifier.SplitQueries(service, query, service.connection.AdvancedSafeMode == 1);
            Assert.False(single);
            var results = statements.Select(s => service.ExecuteQuery(new QueryParams(s, QueryType.Data, "", null, QuerySyntax.Command))).ToList();
            Assert.All(results, r => Assert.True(r.Status == 0, r.Message));
            Assert.Equal("Zoë", results[0].Rows.Single().Raw("name"));
            Assert.Equal("2", results[1].Rows.Single().Raw("n"));
        }

        /// <summary>
        /// What may only read and what may change data, as execute_read_query refuses and
        /// execute_query holds for write access and approval: a write anywhere in a script, in a
        /// CTE, as SELECT INTO, EXPLAIN ANALYZE, a row lock or a setting pragma is unsafe; words
        /// inside literals (a backslash escapes a quote only where the driver's strings take
        /// escapes: MySQL's, PostgreSQL's E'...'), comments, dollar quotes and string functions are not; Redis and
        /// MongoDB go by their commands. With safe mode on, a DELIMITER block is never one statement.
        /// </summary>
        [Fact]
        public void WritesAreClassifiedUnsafeWhereverTheyStand()
        {
            DatabaseService On(string driver) => new DatabaseService(new Connection { DriverName = driver });
            var cases = new (string Driver, string Query, QueryTier Tier)[]
            {
                ("PostgreSQL", "SELECT * FROM t WHERE a = 1", QueryTier.Safe),
                ("PostgreSQL", "SELECT 1; UPDATE t SET a = 2", QueryTier.Unsafe),
                ("PostgreSQL", "WITH d AS (DELETE FROM t RETURNING *) SELECT * FROM d", QueryTier.Unsafe),
                ("PostgreSQL", "SELECT * INTO t2 FROM t", QueryTier.Unsafe),
                ("PostgreSQL", "EXPLAIN ANALYZE SELECT * FROM t", QueryTier.Unsafe),
                ("PostgreSQL", "SELECT * FROM t FOR UPDATE", QueryTier.Unsafe),
                ("PostgreSQL", "SET search_path TO other", QueryTier.Unsafe),
                ("PostgreSQL", "SELECT 'drop table t' AS \"delete\", $x$ insert $x$ FROM t -- truncate t", QueryTier.Safe),
                ("PostgreSQL", "SELECT replace(name, 'a', 'b') FROM t", QueryTier.Safe),
                ("PostgreSQL", "WITH p AS (SELECT 'C:\\' AS dir), d AS (DELETE FROM t RETURNING *) SELECT * FROM p", QueryTier.Unsafe),
                ("PostgreSQL", "WITH p AS (SELECT E'it\\'s' AS s), d AS (DELETE FROM t RETURNING *) SELECT * FROM p", QueryTier.Unsafe),
                ("MicrosoftSQLServer", "SELECT 'C:\\' AS dir; DELETE FROM t", QueryTier.Unsafe),
                ("MariaDB", "SELECT 'it\\' INTO t' AS s", QueryTier.Safe),
                ("MariaDB", "# delete from t\nSELECT 1", QueryTier.Safe),
                ("SQLite", "PRAGMA table_info(t)", QueryTier.Safe),
                ("SQLite", "PRAGMA journal_mode = WAL", QueryTier.Unsafe),
                ("Redis", "GET k\nHGETALL h", QueryTier.Safe),
                ("Redis", "GET k\nDEL k", QueryTier.Unsafe),
                ("MongoDB", "db.users.find({ a: 1 }).limit(5)", QueryTier.Safe),
                ("MongoDB", "db.users.aggregate([{ $out: 'copy' }])", QueryTier.Unsafe),
                ("MongoDB", "db.users.insertOne({ a: 1 })", QueryTier.Unsafe),
            };
            foreach (var (driver, query, tier) in cases)
            {
                Assert.True(tier == QueryClassifier.ClassifyTier(query, On(driver)).Tier, driver + ": " + query);
            }

            const string block = "DELIMITER //\nCREATE PROCEDURE p() BEGIN SELECT 1; SELECT 2; END //\nDELIMITER ;";
            Assert.Single(QueryClassifier.SplitQueries(On("MariaDB"), block, false).Queries);
            Assert.True(QueryClassifier.SplitQueries(On("MariaDB"), block, false).SingleStatement);
            Assert.False(QueryClassifier.SplitQueries(On("MariaDB"), block, true).SingleStatement);
        }

        /// <summary>
        /// A call the server cannot serve is a JSON-RPC error saying why, and the session goes on:
        /// an unknown tool, no params, a required argument missing or not a UUID, and an id no
        /// saved connection has (checked before any workspace is opened).
        /// </summary>
        [Fact]
        public async Task BadCallsAndUnknownConnectionAreJsonRpcErrors()
        {
            Guid id = await SaveSqliteConnectionAsync();
            string session = await SessionAsync(server.Token);
            string known = MCPUuid.Format(id);
            Guid unknown = Guid.NewGuid();

            Assert.Equal((-32601, "Method not found: tools/call:run_sql"), Error(await CallAsync(server.Token, session, "run_sql", "{}")));
            var (_, noParams) = await server.PostAsync("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\"}", server.Token, session);
            Assert.Equal((-32602, "Invalid params: params must be object"), Error(noParams));
            Assert.Equal((-32602, "Invalid params: Missing required parameter: query"),
                Error(await CallAsync(server.Token, session, "execute_read_query", "{\"connection_id\":\"" + known + "\"}")));
            Assert.Equal((-32602, "Invalid params: Missing required parameter: connection_id"),
                Error(await CallAsync(server.Token, session, "describe_table", "{\"table\":\"mcp_people\"}")));
            Assert.Equal((-32602, "Invalid params: Invalid UUID for parameter: connection_id"),
                Error(await CallAsync(server.Token, session, "execute_query", "{\"connection_id\":\"mcp_people\",\"query\":\"SELECT 1\"}")));
            Assert.Equal((-32602, "Invalid params: Connection not found: " + MCPUuid.Format(unknown)),
                Error(await CallAsync(server.Token, session, "execute_query", "{\"connection_id\":\"" + unknown + "\",\"query\":\"DELETE FROM mcp_people\"}")));

            var (alive, _) = await server.PostAsync("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}", server.Token, session);
            Assert.Equal(HttpStatusCode.OK, alive.StatusCode);
        }

        /// <summary>
        /// A read-only token (as the token window generates it) may not call execute_query, which
        /// needs the write scope, while execute_read_query passes the scope check; a token limited
        /// to other connections neither lists the saved connection nor reaches it.
        /// </summary>
        [Fact]
        public async Task ScopesAndConnectionAccessOfTheTokenAreEnforced()
        {
            Guid id = await SaveSqliteConnectionAsync();
            string known = MCPUuid.Format(id);
            string query = "{\"connection_id\":\"" + known + "\",\"query\":\"SELECT 1\"}";

            string readOnly = Token(TokenPermissions.ReadOnly, ConnectionAccess.All);
            string session = await SessionAsync(readOnly);
            var (code, message) = Error(await CallAsync(readOnly, session, "execute_query", query));
            Assert.Equal(-32007, code);
            Assert.Contains("Tool 'execute_query' requires additional scopes", message);
            Assert.Equal((-32602, "Invalid params: Connection not found: " + MCPUuid.Format(Guid.Empty)),
                Error(await CallAsync(readOnly, session, "execute_read_query", "{\"connection_id\":\"" + Guid.Empty + "\",\"query\":\"SELECT 1\"}")));

            string limited = Token(TokenPermissions.ReadWrite, ConnectionAccess.Limited(new[] { Guid.NewGuid() }));
            string other = await SessionAsync(limited);
            JsonElement listed = await CallAsync(limited, other, "list_connections", "{}");
            Assert.DoesNotContain(known, listed.GetProperty("result").GetProperty("structuredContent").ToString(), StringComparison.OrdinalIgnoreCase);
            Assert.Equal((-32007, "Forbidden: Token is not allowed to access connection " + known),
                Error(await CallAsync(limited, other, "execute_read_query", query)));
        }

        /// <summary>
        /// Five wrong tries with one bearer within the minute lock that bearer out with 429 and a
        /// Retry-After (the rate limiter the server starts with); the right token from the same
        /// address still gets in.
        /// </summary>
        [Fact]
        public async Task RepeatedWrongBearerIsLockedOutButNotTheRightOne()
        {
            const string init = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}";
            string wrong = "TP_wrong-" + Guid.NewGuid().ToString("N");
            var statuses = new List<HttpStatusCode>();
            for (int i = 0; i < 6; i++) statuses.Add((await server.PostAsync(init, wrong, null)).Response.StatusCode);
            Assert.Equal(Enumerable.Repeat(HttpStatusCode.Unauthorized, 4).Concat(Enumerable.Repeat((HttpStatusCode)429, 2)), statuses);
            var (locked, _) = await server.PostAsync(init, wrong, null);
            Assert.True(locked.Headers.RetryAfter?.Delta > TimeSpan.FromSeconds(200), locked.Headers.ToString());

            await SessionAsync(server.Token);
        }
    }
}
