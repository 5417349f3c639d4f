using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQLite;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.AI;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Service.AIChat.Markdown;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Service.AIChat.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The AI assistant's chat with an OpenAI-style vendor. AssistantController.SendMessage (a WPF
    /// control) is where the chat starts: it checks the licence policy's llm feature, takes the
    /// vendor and its API key, builds the system prompt and calls AIVendorService.EmbedAndStreamAsync;
    /// its replies reach the control through OnDataStreaming. The control itself can't be made here,
    /// so the tests take the same steps below it: the gate it reads, the vendor saved the way the
    /// preferences save it, the key from the credential file, and the vendor service it calls.
    /// The API key lives in the one credential file that ConnectionStoreTests writes directly, so
    /// this class runs in that class's collection, never beside it.
    /// </summary>
    [Collection("Saved connections")]
    public class AIChatTests : IDisposable
    {
        static AIChatTests()
        {
            // The credential file's key, as ConnectionStoreTests puts it in the Credential Manager's
            // stand-in: whichever class runs first, the file stays readable with the same key.
            new CredentialManagement.Credential { Target = "com.evradex.MelsaVel", Username = "MelsaVel", Password = "test-master-pass" }.Save();
        }

        private readonly VendorEndpoint endpoint = new VendorEndpoint();
        private readonly List<AIVendorModel> added = new List<AIVendorModel>();

        public void Dispose()
        {
            foreach (var vendor in added)
            {
                ConnectionService.SaveApiKey(vendor, null);
                AIVendorManager.Instance.RemoveExtraVendor(vendor.Id);
            }
            endpoint.Dispose();
        }

        /// <summary>A custom vendor as the preferences make it (Add, then the host and model typed in), pointed at the endpoint.</summary>
        private AIVendorModel AddVendor(string apiKey)
        {
            var vendor = AIVendorModel.Empty();
            AIVendorManager.Instance.AddExtraVendor(vendor);
            added.Add(vendor);
            vendor.DisplayName = "Local test LLM";
            vendor.Host = "127.0.0.1:" + endpoint.Port;
            vendor.SubPath = "/v1";
            vendor.InitModel = "melsa-test-model";
            vendor.RequiresApiKey = true;
            AIVendorManager.Instance.UpdateVendor(vendor);
            ConnectionService.SaveApiKey(vendor, apiKey);
            return vendor;
        }

        /// <summary>The vendor service as the chat control makes it, collecting what it reports to the chat.</summary>
        private static (AIVendorService service, ChatUpdates updates) Chat(string driver = "SQLite")
        {
            var service = new AIVendorService(new DatabaseService(new Connection { DriverName = driver, Database = "ai_chat_shop" }));
            var updates = new ChatUpdates();
            service.OnDataStreaming += updates.Add;
            return (service, updates);
        }

        private static string Chunk(string content, string finish = null)
            => JsonSerializer.Serialize(new
            {
                id = "chatcmpl-1",
                @object = "chat.completion.chunk",
                choices = new[] { new { index = 0, delta = content == null ? (object)new { } : new { content }, finish_reason = finish } },
            });

        [Fact]
        public async Task QuestionGoesToTheVendorAndTheStreamedAnswerComesBackJoined()
        {
            // No licence server runs, so the app is unlicensed: no licence brings a policy, and the
            // llm feature stays enabled. SendMessage's gate lets the question through.
            Assert.False(LicensePolicy.IsDisabled(LicenseFeature.AIChat));

            var saved = AddVendor("sk-melsa-test-4711");
            // Kept in the data folder's custom vendors file, where the next run reads it.
            var kept = JsonSerializer.Deserialize<List<AIVendorModel>>(
                File.ReadAllText(Path.Combine(MelsaVel.Libraries.Constants.HomePath, "Data", "AICustomVendors.json")));
            Assert.Contains(kept, v => v.Id == saved.Id && v.Host == saved.Host && v.SubPath == "/v1" && v.InitModel == "melsa-test-model");
            // The chat takes the vendor from the manager's lists and the key from the credential file.
            var vendor = AIVendorManager.Instance.ExtraVendors.Single(v => v.Id == saved.Id);
            var apiKey = await ConnectionService.GetApiKey(vendor);
            endpoint.Reply(_ => VendorEndpoint.Stream(
                Chunk("Two "), Chunk("tables: "), Chunk("orders, customers."), Chunk(null, "stop")));
            var (service, updates) = Chat();

            var history = new List<AIMessageModel>
            {
                new AIMessageModel { Type = "message", Role = "user", Content = "Hi" },
                new AIMessageModel { Type = "message", Role = "assistant", Content = "Hello!" },
            };
            service.EmbedAndStreamAsync("reply-1", apiKey, vendor, vendor.InitModel,
                new EmbedData { Prompt = "You are MelsaVel Assistant.", Question = "Which tables are there?", Histories = history });
            var last = await updates.Finished("reply-1");

            Assert.Equal(("Two tables: orders, customers.", false), (last.Content, last.Error));
            // Each update before it holds the whole text so far.
            Assert.Contains(updates.Of("reply-1"), u => !u.Finish && u.Content == "Two tables: ");

            var request = Assert.Single(endpoint.Requests);
            Assert.Equal("POST /v1/chat/completions", request.Method + " " + request.Path);
            Assert.Equal("Bearer sk-melsa-test-4711", request.Headers["authorization"]);
            var body = JsonDocument.Parse(request.Body).RootElement;
            Assert.Equal("melsa-test-model", body.GetProperty("model").GetString());
            Assert.True(body.GetProperty("stream").GetBoolean());
            Assert.Equal(new[]
            {
                "system: You are MelsaVel Assistant.",
                "user: Hi",
                "assistant: Hello!",
                "user: Which tables are there?",
            }, body.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("role").GetString() + ": " + m.GetProperty("content").GetString()));
        }

        [Fact]
        public async Task VendorHttpErrorIsReportedAsAnErrorNotAnAnswer()
        {
            var vendor = AddVendor("sk-wrong-key");
            const string refusal = "{\"error\":{\"message\":\"Incorrect API key provided: sk-wrong-key\",\"type\":\"invalid_request_error\",\"code\":\"invalid_api_key\"}}";
            endpoint.Reply(_ => (401, "application/json", refusal));
            endpoint.Reply(_ => (401, "application/json", refusal));
            var (service, updates) = Chat();

            service.EmbedAndStreamAsync("reply-401", "sk-wrong-key", vendor, vendor.InitModel, new EmbedData { Question = "Hello?" });
            var last = await updates.Finished("reply-401");

            Assert.Equal(("Incorrect API key provided: sk-wrong-key", true), (last.Content, last.Error));
            Assert.DoesNotContain(updates.Of("reply-401"), u => u.Content.Contains("invalid_request_error"));

            // The model list (the chat's model picker) fails the same way instead of listing nothing.
            var error = await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => service.ListModelsAsync(vendor, "sk-wrong-key"));
            Assert.StartsWith("401", error.Message);
            Assert.Contains("invalid_api_key", error.InnerException.Message);
            Assert.Equal(new[] { "POST /v1/chat/completions", "GET /v1/models" }, endpoint.Requests.Select(r => r.Method + " " + r.Path));
        }

        [Fact]
        public async Task ToolCallIsRunAndItsResultGoesBackPairedWithTheCallBeforeTheAnswer()
        {
            var vendor = AddVendor("sk-melsa-tools");
            // The first reply asks for connection_status, its id and arguments split over chunks as
            // vendors stream them; the second answers.
            endpoint.Reply(_ => VendorEndpoint.Stream(
                "{\"choices\":[{\"index\":0,\"delta\":{\"role\":\"assistant\",\"tool_calls\":[{\"index\":0,\"id\":\"call_77\",\"type\":\"function\",\"function\":{\"name\":\"connection_status\",\"arguments\":\"{\"}}]},\"finish_reason\":null}]}",
                "{\"choices\":[{\"index\":0,\"delta\":{\"tool_calls\":[{\"index\":0,\"function\":{\"arguments\":\"}\"}}]},\"finish_reason\":null}]}",
                "{\"choices\":[{\"index\":0,\"delta\":{},\"finish_reason\":\"tool_calls\"}]}"));
            endpoint.Reply(_ => VendorEndpoint.Stream(Chunk("You are on ai_chat_shop."), Chunk(null, "stop")));
            var (service, updates) = Chat("PostgreSQL");

            service.EmbedAndStreamAsync("reply-tool", "sk-melsa-tools", vendor, vendor.InitModel,
                new EmbedData { Prompt = "Be brief.", Question = "Which database am I on?" });
            var last = await updates.Finished("reply-tool");

            Assert.Equal(("You are on ai_chat_shop.", false), (last.Content, last.Error));
            Assert.Equal(2, endpoint.Requests.Count);

            // Every request offers the database tools with their JSON schemas.
            foreach (var request in endpoint.Requests)
            {
                var tools = JsonDocument.Parse(request.Body).RootElement.GetProperty("tools").EnumerateArray().ToList();
                Assert.All(tools, t => Assert.Equal("function", t.GetProperty("type").GetString()));
                Assert.Equal(new[] { "read_query", "execute_query", "connection_status" },
                    tools.Select(t => t.GetProperty("function").GetProperty("name").GetString()));
                var read = tools[0].GetProperty("function").GetProperty("parameters");
                Assert.Equal("object", read.GetProperty("type").GetString());
                Assert.Equal(new[] { "query", "script", "database", "time_out" },
                    read.GetProperty("properties").EnumerateObject().Select(p => p.Name));
                Assert.Equal("integer", read.GetProperty("properties").GetProperty("time_out").GetProperty("type").GetString());
            }

            // The follow-up repeats the conversation, then the assistant's call, then the tool's
            // result under the same call id.
            var messages = JsonDocument.Parse(endpoint.Requests[1].Body).RootElement.GetProperty("messages").EnumerateArray().ToList();
            Assert.Equal(new[] { "system", "user", "assistant", "tool" }, messages.Select(m => m.GetProperty("role").GetString()));
            var call = Assert.Single(messages[2].GetProperty("tool_calls").EnumerateArray().ToList());
            Assert.Equal("call_77", call.GetProperty("id").GetString());
            Assert.Equal("function", call.GetProperty("type").GetString());
            Assert.Equal("connection_status", call.GetProperty("function").GetProperty("name").GetString());
            Assert.Equal("{}", call.GetProperty("function").GetProperty("arguments").GetString());
            Assert.Equal("call_77", messages[3].GetProperty("tool_call_id").GetString());
            var status = JsonDocument.Parse(messages[3].GetProperty("content").GetString()).RootElement;
            Assert.Equal("ai_chat_shop", status.GetProperty("currentDatabase").GetString());
            Assert.Equal("Postgres", status.GetProperty("driver").GetString());
        }

        /// <summary>
        /// A reply the vendor ends without a "stop" chunk finishes the message as a stopped one does
        /// (the chat unlocks on that finish update): cut by "length", ended by [DONE] alone, or by
        /// the server closing the stream. The chat's Stop ends the request: the vendor sees the
        /// connection close.
        /// </summary>
        [Fact]
        public async Task RepliesEndedWithoutAStopChunkFinishAndStopEndsTheRequest()
        {
            var vendor = AddVendor("sk-melsa-ends");
            endpoint.Reply(_ => VendorEndpoint.Stream(Chunk("Cut "), Chunk("short", "length")));
            endpoint.Reply(_ => VendorEndpoint.Stream(Chunk("No finish reason.")));
            endpoint.Reply(_ => VendorEndpoint.Closed(Chunk("Closed "), Chunk("early.")));
            endpoint.Reply(_ => VendorEndpoint.Held(Chunk("Thinking")));
            var (service, updates) = Chat();

            foreach (var (id, answer) in new[] { ("length", "Cut short"), ("done", "No finish reason."), ("closed", "Closed early.") })
            {
                service.EmbedAndStreamAsync(id, "sk-melsa-ends", vendor, vendor.InitModel, new EmbedData { Question = "Tables?" });
                Assert.Equal((answer, false), await updates.Finished(id));
                Assert.Single(updates.Of(id), u => u.Finish);
            }

            service.EmbedAndStreamAsync("stopped", "sk-melsa-ends", vendor, vendor.InitModel, new EmbedData { Question = "Tables?" });
            Assert.True(SpinWait.SpinUntil(() => updates.Of("stopped").Any(u => u.Content == "Thinking"), TimeSpan.FromSeconds(15)));
            service.StopStreaming("stopped");
            Assert.True((await updates.Finished("stopped")).Error);
            var hungUp = endpoint.HungUp.Task;
            Assert.True(await Task.WhenAny(hungUp, Task.Delay(TimeSpan.FromSeconds(15))) == hungUp, "the stopped request stayed open");
        }

        /// <summary>
        /// The Google vendor as the chat calls it: GoogleAIService over the GenerativeAI stand-in,
        /// which GENERATIVEAI_ENDPOINT points here. The model asks for connection_status, the
        /// stand-in runs it through the service's tool and sends the result back, and the answer
        /// that follows streams back joined; a last chunk without candidates (usage only) adds
        /// nothing.
        /// </summary>
        [Fact]
        public async Task GoogleVendorRunsTheFunctionCallAndStreamsTheAnswer()
        {
            static string Part(string part) => "{\"candidates\":[{\"content\":{\"role\":\"model\",\"parts\":[" + part + "]}}]}";
            endpoint.Reply(_ => VendorEndpoint.Closed(Part("{\"functionCall\":{\"name\":\"connection_status\",\"args\":{}}}")));
            endpoint.Reply(_ => VendorEndpoint.Closed(Part("{\"text\":\"You are on \"}"), Part("{\"text\":\"ai_chat_shop.\"}"),
                "{\"candidates\":[],\"usageMetadata\":{\"totalTokenCount\":42}}"));
            var service = new GoogleAIService(new DatabaseService(new Connection { DriverName = "PostgreSQL", Database = "ai_chat_shop" }));
            var updates = new ChatUpdates();
            service.OnDataStreaming += updates.Add;
            var history = new List<AIMessageModel>
            {
                new AIMessageModel { Type = "message", Role = "user", Content = "Hi" },
                new AIMessageModel { Type = "message", Role = "assistant", Content = "Hello!" },
            };

            Environment.SetEnvironmentVariable("GENERATIVEAI_ENDPOINT", "http://127.0.0.1:" + endpoint.Port + "/v1beta");
            try
            {
                service.EmbedAndStreamAsync("gemini-reply", "AIza-melsa-test", AIVendorManager.GoogleaiVendor, "gemini-test",
                    new EmbedData { Prompt = "Be brief.", Question = "Which database am I on?", Histories = history });
                Assert.Equal(("You are on ai_chat_shop.", false), await updates.Finished("gemini-reply"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GENERATIVEAI_ENDPOINT", null);
            }

            Assert.Equal(2, endpoint.Requests.Count);
            Assert.All(endpoint.Requests, r => Assert.Equal(("POST /v1beta/models/gemini-test:streamGenerateContent?alt=sse", "AIza-melsa-test"),
                (r.Method + " " + r.Path, r.Headers["x-goog-api-key"])));
            var first = JsonDocument.Parse(endpoint.Requests[0].Body).RootElement;
            Assert.Equal("Be brief.", first.GetProperty("systemInstruction").GetProperty("parts")[0].GetProperty("text").GetString());
            Assert.Equal(new[] { "read_query", "execute_query", "connection_status" },
                first.GetProperty("tools")[0].GetProperty("functionDeclarations").EnumerateArray().Select(d => d.GetProperty("name").GetString()));
            // The follow-up: the history, the question, the model's call, then the tool's result.
            var contents = JsonDocument.Parse(endpoint.Requests[1].Body).RootElement.GetProperty("contents").EnumerateArray().ToList();
            Assert.Equal(new[] { "user", "model", "user", "model", "user" }, contents.Select(c => c.GetProperty("role").GetString()));
            Assert.Equal("connection_status", contents[3].GetProperty("parts")[0].GetProperty("functionCall").GetProperty("name").GetString());
            var result = contents[4].GetProperty("parts")[0].GetProperty("functionResponse");
            Assert.Equal("connection_status", result.GetProperty("name").GetString());
            Assert.Equal("ai_chat_shop", result.GetProperty("response").GetProperty("currentDatabase").GetString());
        }

        /// <summary>
        /// The assistant's read_query tool on a SQLite connection, as RunChatToolAsync runs it for
        /// the Claude vendor's tool calls: a script with a write is refused by the read-only check
        /// and changes nothing; a read gives its columns and rows.
        /// </summary>
        [Fact]
        public async Task ReadQueryToolRefusesAWriteAndGivesTheRowsOfARead()
        {
            var file = Path.Combine(Path.GetTempPath(), "melsavel-ai-" + Guid.NewGuid().ToString("N") + ".db");
            var database = new SLDatabase();
            var db = new DatabaseService(new Connection { DriverName = "SQLite" });
            try
            {
                TestSessions.Connect(db, database, TestSessions.SqliteParams(file));
                TestSessions.Run(db, "CREATE TABLE people (id INTEGER PRIMARY KEY, name TEXT)");
                TestSessions.Run(db, "INSERT INTO people (id, name) VALUES (1, 'Ann'), (2, 'Zoë')");
                var service = new AIVendorService(db);

                var refused = JsonDocument.Parse(await service.RunChatToolAsync("reply-sql", "read_query", "{\"query\":\"SELECT 1; DELETE FROM people\"}")).RootElement;
                Assert.Equal((false, "read_query only accepts read-only SQL statements."),
                    (refused.GetProperty("ok").GetBoolean(), refused.GetProperty("error").GetString()));

                var read = JsonDocument.Parse(await service.RunChatToolAsync("reply-sql", "read_query", "{\"query\":\"SELECT id, name FROM people ORDER BY id\"}")).RootElement;
                Assert.True(read.GetProperty("ok").GetBoolean(), read.ToString());
                var rows = Assert.Single(read.GetProperty("results").EnumerateArray().ToList());
                Assert.Equal(new[] { "id", "name" }, rows.GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
                Assert.Equal(new[] { "1 Ann", "2 Zoë" },
                    rows.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("id").GetString() + " " + r.GetProperty("name").GetString()));
            }
            finally
            {
                database.Close();
                File.Delete(file);
            }
        }

        /// <summary>
        /// Preferences save a key typed in the AI tab for the selected vendor (VendorApiKeyPb's
        /// LostFocus: ConnectionService.SaveApiKey) and read it back when that vendor is selected
        /// again (LoadVendorApiKeyAsync): each vendor gets its own key, and deleting a custom
        /// vendor (its key saved as null) leaves the others' keys.
        /// </summary>
        [Fact]
        public async Task KeySavedForTheSelectedVendorIsReadBackForThatVendorOnly()
        {
            var openai = AIVendorManager.OpenaiVendor;
            var google = AIVendorManager.GoogleaiVendor;
            try
            {
                ConnectionService.SaveApiKey(openai, "sk-openai-key");
                ConnectionService.SaveApiKey(google, "AIza-google-key");
                var custom = AddVendor("sk-custom-key");
                Assert.Equal(new[] { "sk-openai-key", "AIza-google-key", "sk-custom-key" },
                    await Task.WhenAll(ConnectionService.GetApiKey(openai), ConnectionService.GetApiKey(google), ConnectionService.GetApiKey(custom)));

                ConnectionService.SaveApiKey(custom, null);
                Assert.Equal(new[] { "sk-openai-key", "AIza-google-key", "" },
                    await Task.WhenAll(ConnectionService.GetApiKey(openai), ConnectionService.GetApiKey(google), ConnectionService.GetApiKey(custom)));
            }
            finally
            {
                ConnectionService.SaveApiKey(openai, null);
                ConnectionService.SaveApiKey(google, null);
            }
        }

        /// <summary>
        /// The chat renders a reply through MDMarkdownParser.ParseAll: a line that starts with
        /// inline code in three backticks closed on the same line is no code fence, so the text
        /// after it stays prose.
        /// </summary>
        [Fact]
        public void InlineCodeInThreeBackticksClosedOnItsLineOpensNoCodeBlock()
        {
            var tokens = MDMarkdownParser.ParseAll("```SELECT 1``` counts the rows.\n\nThen **bold** text.");

            Assert.DoesNotContain(tokens, token => token.Kind == MDTokenKind.CodeBlock);
            Assert.Contains(tokens, token => token.Kind == MDTokenKind.Bold);
        }

        /// <summary>
        /// A code block of the reply is colored by MarkdownSyntaxHighlighter: an apostrophe in a
        /// comment starts no string, and "//" inside a string starts no comment.
        /// </summary>
        [Fact]
        public void ApostropheInACommentAndSlashesInAStringKeepTheirColors()
        {
            const string code = "// it's done\nvar s = 'x', u = \"http://h\";";

            var ranges = new MarkdownSyntaxHighlighter().Highlight(code, "js")
                .Where(range => range.ColorKey is "codeComment" or "codeString").OrderBy(range => range.Location);

            Assert.Equal(new[]
            {
                new SyntaxHighlightRange(0, 12, "codeComment"),
                new SyntaxHighlightRange(code.IndexOf("'x'"), 3, "codeString"),
                new SyntaxHighlightRange(code.IndexOf("\"http"), 10, "codeString"),
            }, ranges);
        }

        /// <summary>What the vendor service reports to the chat (OnDataStreaming), in order.</summary>
        private sealed class ChatUpdates
        {
            private readonly ConcurrentQueue<(string Stream, bool Finish, string Content, bool Error)> all = new();
            private readonly ConcurrentDictionary<string, TaskCompletionSource<(string Content, bool Error)>> finished = new();

            public void Add(string streamId, bool finish, string content, bool error)
            {
                all.Enqueue((streamId, finish, content, error));
                if (finish) Done(streamId).TrySetResult((content, error));
            }

            private TaskCompletionSource<(string Content, bool Error)> Done(string streamId)
                => finished.GetOrAdd(streamId, _ => new TaskCompletionSource<(string, bool)>(TaskCreationOptions.RunContinuationsAsynchronously));

            public async Task<(string Content, bool Error)> Finished(string streamId)
            {
                var done = Done(streamId).Task;
                Assert.True(await Task.WhenAny(done, Task.Delay(TimeSpan.FromSeconds(15))) == done, "the chat never finished: " + string.Join(" | ", all.Select(u => u.Content)));
                return await done;
            }

            public List<(string Stream, bool Finish, string Content, bool Error)> Of(string streamId)
                => all.Where(u => u.Stream == streamId).ToList();
        }

        /// <summary>
        /// A small OpenAI-style endpoint on 127.0.0.1: it records each request (method, path,
        /// headers, body) and answers with the next scripted reply, a server-sent event stream or a
        /// plain body, one request per connection.
        /// </summary>
        private sealed class VendorEndpoint : IDisposable
        {
            public sealed record Request(string Method, string Path, Dictionary<string, string> Headers, string Body);

            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly ConcurrentQueue<Func<Request, (int Status, string ContentType, object Body)>> replies = new();
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            private readonly List<Request> requests = new List<Request>();

            public VendorEndpoint()
            {
                listener.Start();
                _ = Task.Run(Serve);
            }

            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public List<Request> Requests
            {
                get { lock (requests) return requests.ToList(); }
            }

            public void Reply(Func<Request, (int, string, object)> reply) => replies.Enqueue(r => reply(r));

            /// <summary>Set once the client hangs up on a reply held open.</summary>
            public readonly TaskCompletionSource HungUp = new(TaskCreationOptions.RunContinuationsAsynchronously);

            private sealed record Sse(string[] Chunks, bool Done, bool Hold = false);

            /// <summary>An SSE reply: each chunk as a "data:" event, then [DONE].</summary>
            public static (int, string, object) Stream(params string[] chunks) => (200, "text/event-stream", new Sse(chunks, true));

            /// <summary>The chunks, then the connection closed without [DONE].</summary>
            public static (int, string, object) Closed(params string[] chunks) => (200, "text/event-stream", new Sse(chunks, false));

            /// <summary>The chunks, then the connection held open until the client hangs up.</summary>
            public static (int, string, object) Held(params string[] chunks) => (200, "text/event-stream", new Sse(chunks, false, true));

            private async Task Serve()
            {
                while (!stop.IsCancellationRequested)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                    catch { return; }
                    _ = Task.Run(() => Answer(client));
                }
            }

            private async Task Answer(TcpClient client)
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var request = await Read(stream);
                    lock (requests) requests.Add(request);
                    var (status, contentType, body) = replies.TryDequeue(out var reply) ? reply(request) : (500, "application/json", "{\"error\":\"no reply scripted\"}");
                    var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Error")}\r\nContent-Type: {contentType}\r\nConnection: close\r\n";
                    if (body is Sse sse)
                    {
                        await Write(stream, head + "\r\n");
                        foreach (var chunk in sse.Chunks)
                        {
                            await Write(stream, "data: " + chunk + "\n\n");
                            await Task.Delay(5);
                        }
                        if (sse.Done) await Write(stream, "data: [DONE]\n\n");
                        if (sse.Hold)
                        {
                            try { while (await stream.ReadAsync(new byte[1]) > 0) { } } catch (IOException) { }
                            HungUp.TrySetResult();
                        }
                    }
                    else
                    {
                        var bytes = Encoding.UTF8.GetBytes((string)body);
                        await Write(stream, head + $"Content-Length: {bytes.Length}\r\n\r\n");
                        await stream.WriteAsync(bytes);
                    }
                }
            }

            private static async Task Write(NetworkStream stream, string text)
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
                await stream.FlushAsync();
            }

            private static async Task<Request> Read(NetworkStream stream)
            {
                var buffer = new MemoryStream();
                var one = new byte[1];
                // The head, byte by byte up to the blank line; then Content-Length bytes of body.
                while (!buffer.ToArray().AsSpan().EndsWith("\r\n\r\n"u8))
                {
                    if (await stream.ReadAsync(one) == 0) break;
                    buffer.WriteByte(one[0]);
                }
                var lines = Encoding.UTF8.GetString(buffer.ToArray()).Split("\r\n");
                var start = lines[0].Split(' ');
                var headers = lines.Skip(1).Where(l => l.Contains(':'))
                    .ToDictionary(l => l[..l.IndexOf(':')].Trim().ToLowerInvariant(), l => l[(l.IndexOf(':') + 1)..].Trim());
                var body = new byte[headers.TryGetValue("content-length", out var length) ? int.Parse(length) : 0];
                var read = 0;
                while (read < body.Length)
                {
                    var n = await stream.ReadAsync(body.AsMemory(read));
                    if (n == 0) break;
                    read += n;
                }
                return new Request(start[0], start.Length > 1 ? start[1] : "", headers, Encoding.UTF8.GetString(body, 0, read));
            }

            public void Dispose()
            {
                stop.Cancel();
                listener.Stop();
            }
        }
    }
}
