/*
 * One MCP server is started in this process for the whole "Saved connections" collection, and
 * every test class in that collection shares it and runs one after another. McpServerFixture reads
 * the port and bearer token from the discovery file, then PostAsync sends JSON-RPC over HTTP with
 * an optional bearer and session header, and InitializeSessionAsync returns the session id a later
 * call must carry. The tests walk the handshake, a tool call, a resource read, refusal without a
 * valid token, a session's end by DELETE, and the stdio bridge relaying to this same server.
 * Connections the tests create go through ConnectionService, the store the server's
 * list_connections reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MelsaVel.Source.MCP;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The server as Preferences starts it: settings enabled and saved, then
    /// MCPServerManager.StartAsync(requested port) (the launch start's LazyStartAsync first reports
    /// an app event through SourceService, which needs WPF). The manager writes the discovery file
    /// with the bridge token it generates; the tests talk HTTP to 127.0.0.1 with that token.
    /// </summary>
    public sealed class McpServerFixture : IAsyncLifetime
    {
        /// <summary>
        /// Set by InitializeAsync from the discovery file: with the port mode Automatic, the port
        /// in use may differ from the one requested.
        /// </summary>
        public int Port;
        public string Token;
        /// <summary>
        /// One client for every request; the 10 s timeout makes a hung server fail a test instead
        /// of stalling the run.
        /// </summary>
        public readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public async Task InitializeAsync()
        {
            MCPSettings old = MCPSettingsStore.Current;
            // Keeps the saved port and EnableQueryApproval, takes the other arguments as fixed
            // values with the port mode Automatic, and stores this as the current settings.
            MCPSettingsStore.Current = new MCPSettings(true, MCPServerPortMode.Automatic, old.Port, false, old.EnableQueryApproval, true);
            await MCPServerManager.Shared.StartAsync(MCPSettingsStore.Current.RequestedPort);
            // Polls at most 100 × 50 ms, about 5 s, in case the server reports running only after
            // StartAsync returns; the message names State.Kind so a failed start says why.
            for (int i = 0; i < 100 && !MCPServerManager.Shared.IsRunning; i++) await Task.Delay(50);
            Assert.True(MCPServerManager.Shared.IsRunning, "state: " + MCPServerManager.Shared.State.Kind);
            string file = MCPServerManager.ServerInfoFilePath;
            // The same 5 s bound for the discovery file; if it still does not exist, ReadAllText
            // throws and the fixture fails.
            for (int i = 0; i < 100 && !File.Exists(file); i++) await Task.Delay(50);
            using JsonDocument info = JsonDocument.Parse(File.ReadAllText(file));
            Port = info.RootElement.GetProperty("port").GetInt32();
            Token = info.RootElement.GetProperty("token").GetString();
        }

        public async Task DisposeAsync()
        {
            await MCPServerManager.Shared.StopAsync();
            Http.Dispose();
        }

        /// <summary>
        /// Returns the response with its parsed body, or a default JsonElement (ValueKind
        /// Undefined, which throws on GetProperty) when the body is empty, as for a 202 answer to a
        /// notification.
        /// </summary>
        public async Task<(HttpResponseMessage Response, JsonElement Body)> PostAsync(string json, string token, string session)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + Port + "/mcp")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            // MCP's streamable HTTP transport requires a client to accept both JSON and an event
            // stream.
            request.Headers.Accept.ParseAdd("application/json, text/event-stream");
            // A null token or session leaves the header out, which the 401 and 404 tests rely on.
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (session != null) request.Headers.Add("Mcp-Session-Id", session);
            HttpResponseMessage response = await Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // Clone detaches the element from its JsonDocument, so the body stays readable after
            // this method returns.
            JsonElement body = text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
            return (response, body);
        }

        public async Task<string> InitializeSessionAsync()
        {
            var (response, body) = await PostAsync(
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-11-25\",\"capabilities\":{},\"clientInfo\":{\"name\":\"tests\",\"version\":\"1\"}}}",
                Token, null);
            Assert.True(response.StatusCode == HttpStatusCode.OK, body.ToString());
            Assert.True(body.TryGetProperty("result", out _), body.ToString());
            // Single fails the test if the header is missing or repeated.
            return response.Headers.GetValues("Mcp-Session-Id").Single();
        }
    }

    /// <summary>
    /// One server for the whole collection: MCPServerManager takes its host lock (a Mutex, owned
    /// by a thread) on one thread and, without the app's UI thread, releases it on another, so a
    /// second start in this process would find the lock held.
    /// </summary>
    [CollectionDefinition("Saved connections")]
    public class SavedConnectionsCollection : ICollectionFixture<McpServerFixture>
    {
    }

    [Collection("Saved connections")]
    public class McpServerTests
    {
        private readonly McpServerFixture server;

        /// <summary>
        /// xUnit injects the collection's one fixture.
        /// </summary>
        public McpServerTests(McpServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// initialize opens a session; initialized is accepted with 202; tools/list names
        /// list_connections; a tools/call of list_connections lists a connection saved as its form
        /// saves it, without its password.
        /// </summary>
        [Fact]
        public async Task InitializeToolsListAndListConnectionsAnswerOverHttp()
        {
            string session = await server.InitializeSessionAsync();

            // A notification has no id, so the server answers 202 with nothing to parse.
            var (initialized, _) = await server.PostAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", server.Token, session);
            Assert.Equal(HttpStatusCode.Accepted, initialized.StatusCode);

            var (_, list) = await server.PostAsync("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}", server.Token, session);
            // The response echoes the request's id.
            Assert.Equal(2, list.GetProperty("id").GetInt32());
            Assert.Contains("list_connections",
                list.GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));

            var saved = ConnectionStoreTests.FormConnection();
            MelsaVel.Source.Service.ConnectionService.CreateConnection(saved);
            // The connection is created and its credential flushed before the tool call, as its
            // form saves it.
            await MelsaVel.Source.Service.ConnectionService.FlushConnectionCredentialAsync(saved);
            var (_, call) = await server.PostAsync(
                "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"list_connections\",\"arguments\":{}}}",
                server.Token, session);
            Assert.True(call.TryGetProperty("result", out JsonElement result), call.ToString());
            // A tool failure comes back as a result with isError true rather than a JSON-RPC
            // error, so both are checked.
            Assert.False(result.TryGetProperty("isError", out JsonElement isError) && isError.GetBoolean(), result.ToString());
            string listed = result.GetProperty("structuredContent").ToString();
            // Ignoring case lets the ID match in either letter case.
            Assert.Contains(saved.ID, listed, StringComparison.OrdinalIgnoreCase);
            // The quotes make this match a JSON string value, not part of a longer name.
            Assert.Contains("\"PostgreSQL\"", listed);
            Assert.DoesNotContain(saved.DatabasePassword, listed);
        }

        /// <summary>resources/read of melsavel://docs/metrics-board serves the embedded guide, its tables filled.</summary>
        [Fact]
        public async Task MetricsBoardGuideResourceIsServed()
        {
            string session = await server.InitializeSessionAsync();
            await server.PostAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", server.Token, session);
            var (_, read) = await server.PostAsync(
                "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"resources/read\",\"params\":{\"uri\":\"melsavel://docs/metrics-board\"}}",
                server.Token, session);
            Assert.True(read.TryGetProperty("result", out JsonElement result), read.ToString());
            JsonElement content = result.GetProperty("contents")[0];
            string text = content.GetProperty("text").GetString();
            Assert.StartsWith("# MelsaVel metrics board guide", text);
            Assert.Contains("| `bar_chart` |", text);
            // A double brace left in the text would be a placeholder that was never filled.
            Assert.DoesNotContain("{{", text);
        }

        /// <summary>No bearer or a wrong one is refused with 401 before anything is dispatched.</summary>
        [Fact]
        public async Task MissingOrWrongBearerIsRefusedWith401()
        {
            // Empty params are enough, since the token is checked before the request is
            // dispatched.
            const string init = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}";
            var (missing, _) = await server.PostAsync(init, null, null);
            Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
            // A 401 carries a WWW-Authenticate challenge.
            Assert.NotEmpty(missing.Headers.WwwAuthenticate);
            var (wrong, _) = await server.PostAsync(init, "TP_not-a-token-of-this-server", null);
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        }

        /// <summary>
        /// A request outside initialize needs a session the server knows: an unknown one is 404, and
        /// a session ended by DELETE is unknown afterwards.
        /// </summary>
        [Fact]
        public async Task UnknownOrDeletedSessionIsNotFound()
        {
            const string ping = "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}";
            // A random GUID is a session the server never issued; the 404 body still echoes id 7.
            var (unknown, body) = await server.PostAsync(ping, server.Token, Guid.NewGuid().ToString());
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal(7, body.GetProperty("id").GetInt32());

            string session = await server.InitializeSessionAsync();
            var (alive, _) = await server.PostAsync(ping, server.Token, session);
            Assert.Equal(HttpStatusCode.OK, alive.StatusCode);
            // DELETE with the session id ends that session; the server answers 204.
            var delete = new HttpRequestMessage(HttpMethod.Delete, "http://127.0.0.1:" + server.Port + "/mcp");
            delete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", server.Token);
            delete.Headers.Add("Mcp-Session-Id", session);
            Assert.Equal(HttpStatusCode.NoContent, (await server.Http.SendAsync(delete)).StatusCode);
            var (gone, _) = await server.PostAsync(ping, server.Token, session);
            Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
        }

        /// <summary>
        /// The bridge the app's build puts beside it (MCPServerManager.BridgeExecutablePath, which
        /// "Add to …" hands the coding agents: melsavel-mcp.exe on Windows; a Linux build makes the
        /// apphost without ".exe", so that name is looked for here, and its dll is run) finds this
        /// server through a handshake file naming its port and token under a live process named
        /// MelsaVel, and relays initialize, tools/list and a tools/call of list_connections from its
        /// stdin to the server and the answers to stdout.
        /// </summary>
        [Fact]
        public async Task BridgeRelaysTheExchangeFromStdio()
        {
            string apphost = MCPServerManager.BridgeExecutablePath;
            // Off Windows the apphost has no extension, so ".exe" is dropped; the dll beside it is
            // what gets run.
            if (!OperatingSystem.IsWindows()) apphost = Path.ChangeExtension(apphost, null);
            Assert.True(File.Exists(apphost), apphost);
            string bridge = Path.ChangeExtension(apphost, ".dll");
            // A throwaway home under the temp directory, so the bridge's handshake lookup sees
            // only the file written here.
            string home = Path.Combine(Path.GetTempPath(), "melsavel-app-tests", Guid.NewGuid().ToString("N"));
            // data/com.evradex.MelsaVel/MCP under the XDG_DATA_HOME given to the bridge below.
            string mcpDir = Path.Combine(home, "data", "com.evradex.MelsaVel", "MCP");
            Directory.CreateDirectory(mcpDir);
            string fakeApp = Path.Combine(home, "MelsaVel");
            // A copy of /bin/sleep named MelsaVel gives the bridge a live process of that name;
            // this needs a Unix system.
            File.Copy("/bin/sleep", fakeApp);
            var saved = ConnectionStoreTests.FormConnection();
            MelsaVel.Source.Service.ConnectionService.CreateConnection(saved);
            using Process app = Process.Start(new ProcessStartInfo(fakeApp, "60") { UseShellExecute = false });
            try
            {
                // The handshake file names this server's port and token and the fake app's pid.
                File.WriteAllText(Path.Combine(mcpDir, "mcp-server.json"), "{\"port\":" + server.Port + ",\"token\":\"" + server.Token
                    + "\",\"pid\":" + app.Id + ",\"protocolVersion\":\"2025-11-25\",\"tls\":false}");
                // dotnet test sets DOTNET_HOST_PATH to the host running it; otherwise "dotnet" is
                // looked up on PATH.
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                start.ArgumentList.Add(bridge);
                start.Environment["HOME"] = home;
                start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
                // Without this variable the bridge has to take the token from the handshake file.
                start.Environment.Remove("MELSAVEL_MCP_ACCESS_TOKEN");
                using Process process = Process.Start(start);
                // Reading stderr from the start keeps a full pipe from blocking the bridge and
                // gives its text to the failure message.
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                // Four lines but three answers: the notification gets none.
                await process.StandardInput.WriteAsync(
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-11-25\",\"capabilities\":{},\"clientInfo\":{\"name\":\"tests\",\"version\":\"1\"}}}\n"
                    + "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n"
                    + "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}\n"
                    + "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"list_connections\",\"arguments\":{}}}\n");
                await process.StandardInput.FlushAsync();
                // The reads are chained so the second and third start only after the one before
                // has finished on the same reader.
                Task<string> first = process.StandardOutput.ReadLineAsync();
                Task<string> second = first.ContinueWith(_ => process.StandardOutput.ReadLine());
                Task<string> third = second.ContinueWith(_ => process.StandardOutput.ReadLine());
                // Gives the three answers 20 s in total; on time-out the bridge is killed before
                // the test fails with its stderr.
                if (await Task.WhenAny(third, Task.Delay(TimeSpan.FromSeconds(20))) != third)
                {
                    process.Kill();
                    Assert.Fail("no answer from the bridge: " + await stderr);
                }
                using JsonDocument initialize = JsonDocument.Parse(await first);
                using JsonDocument tools = JsonDocument.Parse(await second);
                Assert.True(initialize.RootElement.TryGetProperty("result", out _), initialize.RootElement.ToString());
                Assert.Equal(2, tools.RootElement.GetProperty("id").GetInt32());
                Assert.Contains("list_connections", tools.RootElement.GetProperty("result").GetProperty("tools")
                    .EnumerateArray().Select(t => t.GetProperty("name").GetString()));
                using JsonDocument call = JsonDocument.Parse(await third);
                Assert.Equal(3, call.RootElement.GetProperty("id").GetInt32());
                Assert.Contains(saved.ID, call.RootElement.GetProperty("result").GetProperty("structuredContent").ToString(), StringComparison.OrdinalIgnoreCase);
                // Closing stdin ends the bridge's input; it gets 10 s to exit before being killed.
                process.StandardInput.Close();
                if (!process.WaitForExit(10000)) process.Kill();
            }
            finally
            {
                // Stops the fake app whatever the outcome.
                app.Kill();
            }
        }
    }
}
