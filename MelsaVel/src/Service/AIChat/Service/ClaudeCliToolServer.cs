/*
 * Runs a loopback HTTP endpoint that answers JSON-RPC requests for the MCP handshake, ping, tool
 * listing and tool calls, and passes each call to the runTool delegate given at construction.
 * Start picks a free port, fixes the URL that Configuration reports, and launches AcceptLoop,
 * which hands every request to Handle on its own task until Stop clears and closes the listener.
 * Handle checks the bearer token and the POST method before reading the body, answers
 * notifications with 202, and wraps a result or error in a reply that echoes the request's id.
 * Configuration's url stays null until Start has run, so it must be read after Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.AIChat.Service
{
    /// <summary>
    /// A small MCP server (JSON-RPC over HTTP on 127.0.0.1) that offers the chat's own tools to
    /// one Claude Code turn when the MelsaVel bridge is not installed. Configuration is the entry
    /// Claude's --mcp-config takes; a random token in the Authorization header keeps other local
    /// programs out.
    /// </summary>
    public sealed class ClaudeCliToolServer
    {
        /// <summary>
        /// Offered in the initialize reply only when the client names no protocol version of its
        /// own as a string; otherwise the client's version is echoed back.
        /// </summary>
        private const string ProtocolVersion = "2025-06-18";

        /// <summary>
        /// Held as given: tools/list serializes these specs unchanged, and ToolNames reads their
        /// "name" entries to decide which calls may run.
        /// </summary>
        private readonly List<Dictionary<string, object>> tools;
        /// <summary>
        /// Gets the tool name and the raw JSON of its arguments; any exception it throws becomes a
        /// readable tool error in CallTool, not a failed request.
        /// </summary>
        private readonly Func<string, string, Task<string>> runTool;
        /// <summary>
        /// Hex of 24 random bytes, so 48 characters; a request must carry exactly "Bearer " plus
        /// this value or it gets 401.
        /// </summary>
        private readonly string token;
        /// <summary>
        /// Set by Start and cleared by Stop; AcceptLoop rereads this field on each pass, so
        /// clearing it ends the loop.
        /// </summary>
        private HttpListener listener;
        private string url;

        /// <summary>
        /// Each spec has "name", "description" and "inputSchema"; runTool gets the tool's name
        /// and its arguments as JSON and returns the result's JSON.
        /// </summary>
        public ClaudeCliToolServer(List<Dictionary<string, object>> tools, Func<string, string, Task<string>> runTool)
        {
            this.tools = tools;
            this.runTool = runTool;
            // The token lasts for this instance's lifetime; each new server gets a fresh one, so a
            // configuration from another instance is refused.
            token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        }

        /// <summary>
        /// Specs whose name is not a string or is empty are skipped here, so they can still appear
        /// in tools/list but never pass CallTool's check.
        /// </summary>
        public IEnumerable<string> ToolNames => tools.Select(tool => tool["name"] as string).Where(name => !string.IsNullOrEmpty(name));

        /// <summary>
        /// Built anew on each read; the header text matches exactly what Handle compares against,
        /// and url is null if Start has not run yet.
        /// </summary>
        public Dictionary<string, object> Configuration => new Dictionary<string, object>
        {
            ["type"] = "http",
            ["url"] = url,
            ["headers"] = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        };

        /// <summary>
        /// Listens on a free port of 127.0.0.1 until Stop.
        /// </summary>
        public void Start()
        {
            // The port comes from a probe listener that has already been closed; the URL ends with
            // a slash because HttpListener prefixes need one.
            var port = FreePort();
            url = $"http://127.0.0.1:{port}/mcp/";
            listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The loop is not awaited, so Start returns as soon as the listener is open and
            // requests are served on the thread pool.
            _ = Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            // Clearing the field first makes AcceptLoop's next check fail, and closing the
            // listener ends its pending wait, so the loop exits either way; a call before Start or
            // a second call finds null and does nothing.
            var current = listener;
            listener = null;
            try { current?.Close(); } catch (Exception) { }
        }

        private static int FreePort()
        {
            // Port 0 asks the operating system for any unused loopback port, which is read back
            // from LocalEndpoint.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoop()
        {
            // The pattern both checks that a listener still exists and is listening and captures
            // it, so a Stop between passes ends the loop.
            while (listener is { IsListening: true } current)
            {
                HttpListenerContext context;
                try
                {
                    context = await current.GetContextAsync();
                }
                catch (Exception)
                {
                    // Waiting fails once the listener is closed; that is how the loop normally
                    // ends.
                    return;
                }
                // Each request runs on its own task, so a slow tool call does not hold up the next
                // accept.
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // Any other value, or no header at all, gets 401 with an empty body; finally still
                // closes the response.
                if (context.Request.Headers["Authorization"] != "Bearer " + token)
                {
                    response.StatusCode = 401;
                    return;
                }
                // Checked after the token, so an unauthorised GET still gets 401 rather than 405.
                if (context.Request.HttpMethod != "POST")
                {
                    // No server-initiated stream is offered.
                    response.StatusCode = 405;
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }
                // Malformed JSON throws here and falls to the catch, which logs it and answers
                // 400.
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // A notification (no id) is taken without a reply.
                if (!root.TryGetProperty("id", out var id))
                {
                    // 202 with no body acknowledges a message that expects no reply.
                    response.StatusCode = 202;
                    return;
                }
                // A missing or non-string method becomes "", which reaches the default case and
                // gets a method-not-found error.
                var method = root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : "";
                // Absent params give a default JsonElement whose ValueKind is Undefined, so the
                // later object checks treat it as no params.
                var parameters = root.TryGetProperty("params", out var p) ? p : default;
                object result = null;
                object error = null;
                switch (method)
                {
                    case "initialize":
                        // The empty "tools" capability announces that the server offers tools; no
                        // other capability is listed.
                        result = new Dictionary<string, object>
                        {
                            ["protocolVersion"] = parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("protocolVersion", out var version) && version.ValueKind == JsonValueKind.String ? version.GetString() : ProtocolVersion,
                            ["capabilities"] = new Dictionary<string, object> { ["tools"] = new Dictionary<string, object>() },
                            ["serverInfo"] = new Dictionary<string, object> { ["name"] = "melsavel", ["version"] = "1.0" },
                        };
                        break;
                    case "ping":
                        result = new Dictionary<string, object>();
                        break;
                    case "tools/list":
                        // The specs go out exactly as given, so their keys must already be in the
                        // form the client expects.
                        result = new Dictionary<string, object> { ["tools"] = tools };
                        break;
                    case "tools/call":
                        // Tool failures come back inside the result with isError set, not as a
                        // JSON-RPC error.
                        result = await CallTool(parameters);
                        break;
                    default:
                        // -32601 is the JSON-RPC code for an unknown method.
                        error = new Dictionary<string, object> { ["code"] = -32601, ["message"] = "Method not found: " + method };
                        break;
                }
                // Clone gives the id its own copy independent of the parsed document, and echoes
                // it unchanged whether it is a number or a string.
                var reply = new Dictionary<string, object> { ["jsonrpc"] = "2.0", ["id"] = id.Clone() };
                if (error != null) reply["error"] = error;
                else reply["result"] = result;
                // The length is known before writing, so ContentLength64 can be set and the reply
                // is sent in one piece.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
                response.StatusCode = 200;
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                // Setting the status can fail once headers have gone out, which is why it has its
                // own try.
                AppDelegate.Logger("Claude chat tool server: " + ex.Message);
                try { response.StatusCode = 400; } catch (Exception) { }
            }
            finally
            {
                // Every response is closed here, including the 401, 405 and 202 ones that carry no
                // body.
                try { response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The tool's JSON result goes back as one text block; an unknown tool or a failure is a
        /// tool error the agent can read.
        /// </summary>
        private async Task<object> CallTool(JsonElement parameters)
        {
            // A non-object params or a missing or non-string name gives "", which ToolNames never
            // contains, so the call becomes an "Unknown tool" error.
            var name = parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "";
            // Missing or non-object arguments become "{}", so runTool always receives the text of
            // a JSON object.
            var arguments = parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object ? a.GetRawText() : "{}";
            string text;
            bool isError = false;
            // Only names in ToolNames reach runTool; any other name is refused without running
            // anything.
            if (!ToolNames.Contains(name))
            {
                text = "Unknown tool: " + name;
                isError = true;
            }
            else
            {
                try
                {
                    text = await runTool(name, arguments);
                }
                catch (Exception ex)
                {
                    // The exception's message is the only detail the agent sees, flagged with
                    // isError.
                    text = ex.Message;
                    isError = true;
                }
            }
            // A null result from runTool is sent as an empty text block.
            return new Dictionary<string, object>
            {
                ["content"] = new object[] { new Dictionary<string, object> { ["type"] = "text", ["text"] = text ?? "" } },
                ["isError"] = isError,
            };
        }
    }
}
