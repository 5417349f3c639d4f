/*
 * Runs the Claude Code command-line agent as a child process to answer chat questions, and relays
 * its streamed JSON output as text events. EmbedAndStreamAsync finds the executable and chooses
 * between the installed MCP bridge servers and an in-process tool server built from the chat
 * tools. It writes a temporary MCP config, builds a prompt from the conversation and starts the
 * process with that prompt on stdin. HandleLine parses each stdout line and passes it to the
 * stream, assistant and result handlers, which gather text in a per-stream turn and raise
 * OnDataStreaming. Finish, StopStreaming and Dispose share the turn's one-shot completion flag, so
 * cleanup runs once per turn; RefreshStatusAsync and LoginAsync run short CLI commands for version
 * and sign-in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.Models.AI;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Diagram;
using MelsaVel.Source.Windows.Metrics.Board;

namespace MelsaVel.Source.Service.AIChat.Service {
    /// <summary>
    /// AI agent backed by the Claude Code CLI (claude). The CLI is an agent: it
    /// reads the MCP tools MelsaVel exposes (run queries), loops as many times
    /// as the question needs, and streams back its final answer. MelsaVel only
    /// relays text and tool activity.
    /// </summary>
    public class ClaudeCliService : IDisposable {
        /// <summary>
        /// Non-final calls carry the whole accumulated, trimmed answer so far rather than a delta,
        /// so a listener replaces what it shows; error marks failure and cancellation messages.
        /// </summary>
        public delegate void OnDataStreamingEventHandler(string streamId, bool finish, string content, bool error = false);
        /// <summary>
        /// Wrapped into the callback handed to ClaudeCliToolServer when direct chat tools are
        /// served instead of the bridge.
        /// </summary>
        public delegate Task<string> ChatToolRunner(string toolName, string arguments);
        /// <summary>
        /// 300000 ms is five minutes for the interactive sign-in; status commands get 15 seconds
        /// each.
        /// </summary>
        private const int LoginTimeoutMs = 300000;
        private const int StatusTimeoutMs = 15000;

        /// <summary>
        /// "default" is a pseudo-model: choosing it passes no --model argument, leaving the choice
        /// to the CLI.
        /// </summary>
        private static readonly string[] DefaultModels = new string[] { "default", "opus", "sonnet", "haiku" };
        /// <summary>
        /// Tool names in the mcp__server__tool form used for --allowedTools in bridge mode: the two
        /// query tools plus every table, metrics-board and diagram tool name, each given the
        /// "mcp__melsavel__" prefix.
        /// </summary>
        private static readonly string[] BridgeAllowedTools = new string[] { "mcp__melsavel__execute_read_query", "mcp__melsavel__execute_query" }.Concat(ChatTableTools.Names.Concat(MetricsBoardToolService.Names).Concat(DiagramToolService.Names).Select(name => "mcp__melsavel__" + name)).ToArray();
        /// <summary>
        /// Passed as --disallowedTools in bridge mode so the agent cannot list, open or drop
        /// connections.
        /// </summary>
        private static readonly string[] BridgeDisallowedTools = new string[] {
            "mcp__melsavel__list_connections",
            "mcp__melsavel__list_open_connections",
            "mcp__melsavel__open_connection",
            "mcp__melsavel__disconnect",
        };
        /// <summary>
        /// No byte order mark, so prompt bytes, the config file and decoded CLI output never start
        /// with a BOM.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// A custom model not already in the list is put first; for example "my-model" gives
        /// [my-model, default, opus, sonnet, haiku], while "opus" leaves the list unchanged.
        /// </summary>
        public static List<string> GetDefaultModels(string model = null) {
            var models = DefaultModels.ToList();
            if (!string.IsNullOrWhiteSpace(model) && !models.Contains(model)) {
                models.Insert(0, model);
            }
            return models;
        }

        /// <summary>
        /// A non-blank Host wins and is never searched around: it must be an absolute path to an
        /// existing file, otherwise null. Only a blank Host falls back to searching the
        /// coding-agent path built from the home directory and environment.
        /// </summary>
        public static string FindExecutable(AIVendorModel vendor) {
            var host = (vendor?.Host ?? "").Trim();
            if (host.Length > 0) {
                try {
                    return Path.IsPathRooted(host) && File.Exists(host) ? host : null;
                }
                catch (Exception) {
                    return null;
                }
            }
            var environment = MelsaVel.Source.MCP.CodingAgents.CurrentEnvironment();
            var home = MelsaVel.Source.MCP.CodingAgents.HomeDirectory();
            return MelsaVel.Source.MCP.CodingAgentCLI.Executable(MelsaVel.Source.MCP.CodingAgent.Claude, MelsaVel.Source.MCP.CodingAgentCLI.SearchPath(home, environment), home);
        }

        /// <summary>
        /// Returns an empty status when no executable is found. It runs --version and then auth
        /// status in sequence. The user counts as logged in only when the exit code is 0 and the
        /// text doesn't start with "not logged in"; RunAsync's -1 for timeouts or failures
        /// therefore reads as logged out.
        /// </summary>
        public async Task<ClaudeCliStatus> RefreshStatusAsync(AIVendorModel vendor) {
            var executable = FindExecutable(vendor);
            if (executable == null) {
                return new ClaudeCliStatus();
            }
            var version = await RunAsync(executable, new[] { "--version" }, StatusTimeoutMs);
            var auth = await RunAsync(executable, new[] { "auth", "status", "--text" }, StatusTimeoutMs);
            var loggedIn = auth.Item1 == 0 && !auth.Item2.StartsWith("not logged in", StringComparison.OrdinalIgnoreCase);
            return new ClaudeCliStatus {
                Path = executable,
                Version = FirstLine(version.Item2),
                IsLoggedIn = loggedIn,
                AuthText = loggedIn ? auth.Item2 : "",
            };
        }

        /// <summary>
        /// The exit code and output are discarded; a missing executable just returns.
        /// </summary>
        public async Task LoginAsync(AIVendorModel vendor) {
            var executable = FindExecutable(vendor);
            if (executable == null) {
                return;
            }
            await RunAsync(executable, new[] { "auth", "login" }, LoginTimeoutMs);
        }

        /// <summary>
        /// Registers the turn first so StopStreaming can find it at once; the call returns after
        /// launching, and the answer then arrives through process events. Any exception before or
        /// during launch ends the turn through Finish, which also cleans up the tool server and
        /// config file.
        /// </summary>
        public async void EmbedAndStreamAsync(string streamId, AIVendorModel vendor, string model, EmbedData data, DatabaseService databaseSv, ChatToolRunner runChatTool, IChatToolHost toolHost = null) {
            var turn = new ClaudeCliTurn(streamId);
            lock (_lock) { _turns[streamId] = turn; }

            try {
                // Placeholder shown until a tool note or answer text replaces it.
                Notify(streamId, false, Localizer.Localized("AI_Thinking_dots"));

                var executable = FindExecutable(vendor);
                if (executable == null) {
                    // A blank Host means the search found nothing; a set Host means the configured
                    // path was rejected.
                    Finish(turn, string.IsNullOrWhiteSpace(vendor.Host)
                        ? "Claude Code not found. Set its path in AI settings."
                        : "Invalid Claude Code path. Choose an executable file in AI settings.");
                    return;
                }

                // Our own MCP clients are the MCPAppIntegration manifests. Direct
                // Chat stdio tools are only used when the bridge isn't installed,
                // so there is always one working path.
                var clientServers = MCP.MCPAppIntegration.MelsaVelMCPServers();
                // Direct tools are built only when no bridge server is installed and a runner was
                // given; if both are absent, no MCP config is passed and the agent runs with no
                // tools.
                var directTools = clientServers.Count == 0 && runChatTool != null
                    ? ChatToolSpecs(databaseSv, toolHost)
                    : new List<Dictionary<string, object>>();
                if (directTools.Count > 0) {
                    turn.ToolServer = new ClaudeCliToolServer(directTools, async (toolName, toolArguments) => await runChatTool(toolName, toolArguments));
                    turn.ToolServer.Start();
                }

                // With no bridge servers the chat-tools prompt is used even when directTools came
                // out empty.
                var prompt = clientServers.Count > 0 ? BridgePrompt(data, databaseSv) : ChatToolsPrompt(data);
                // Print mode reads the prompt from stdin until it closes; stream-json with verbose
                // and partial messages yields the per-line JSON, including the stream_event lines
                // that HandleLine expects.
                var arguments = new List<string> {
                    "-p",
                    "--output-format", "stream-json",
                    "--verbose",
                    "--include-partial-messages",
                    "--no-session-persistence",
                    // No shell, no file editing: the agent answers with queries only.
                    "--tools", "",
                    "--strict-mcp-config",
                    "--permission-mode", "dontAsk",
                };
                if (turn.ToolServer != null) {
                    // The path is kept on the turn so Cleanup deletes the temporary file.
                    turn.ConfigPath = WriteMcpConfiguration(new Dictionary<string, object> { ["melsavel"] = turn.ToolServer.Configuration });
                    arguments.AddRange(new[] { "--mcp-config", turn.ConfigPath, "--allowedTools", string.Join(",", turn.ToolServer.ToolNames.Select(name => "mcp__melsavel__" + name)) });
                } else if (clientServers.Count > 0) {
                    var servers = new Dictionary<string, object>();
                    foreach (var manifest in clientServers) {
                        object name, command;
                        // Manifests lacking a string name or command are skipped; args must be a
                        // string array or become empty, and env is always empty.
                        if (manifest.TryGetValue("name", out name) && name is string s && manifest.TryGetValue("command", out command) && command is string c) {
                            servers[s] = new Dictionary<string, object> { ["command"] = c, ["args"] = manifest.TryGetValue("args", out var args) && args is string[] strings ? strings : new string[0], ["env"] = new Dictionary<string, string>() };
                        }
                    }
                    turn.ConfigPath = WriteMcpConfiguration(servers);
                    // In bridge mode only the listed melsavel tools are allowed.
                    // Connection-management tools are explicitly disallowed, so the agent stays on
                    // the user's current connection.
                    arguments.AddRange(new[] { "--mcp-config", turn.ConfigPath, "--allowedTools", string.Join(",", BridgeAllowedTools), "--disallowedTools", string.Join(",", BridgeDisallowedTools) });
                }
                // Blank or "default" adds no --model flag.
                var selectedModel = (model ?? "").Trim();
                if (selectedModel.Length > 0 && selectedModel != "default") {
                    arguments.AddRange(new[] { "--model", selectedModel });
                }

                StartProcess(turn, executable, arguments, prompt);
            }
            catch (Exception ex) {
                Finish(turn, ex.Message);
            }
        }

        /// <summary>
        /// Cleanup runs only if no other path completed the turn first, but the cancellation notice
        /// is sent regardless, even for an unknown or already finished stream id.
        /// </summary>
        public void StopStreaming(string streamId) {
            ClaudeCliTurn turn;
            lock (_lock) { _turns.TryGetValue(streamId, out turn); }
            if (turn != null && turn.MarkCompleted()) {
                Cleanup(turn);
            }
            Notify(streamId, true, Localizer.Localized("AI_Cancelled"), true);
        }

        /// <summary>
        /// Kills every live turn without notifying listeners.
        /// </summary>
        public void Dispose() {
            List<ClaudeCliTurn> turns;
            lock (_lock) { turns = _turns.Values.ToList(); }
            foreach (var turn in turns) {
                if (turn.MarkCompleted()) {
                    Cleanup(turn);
                }
            }
        }

        /// <summary>
        /// Per-stream state shared by the launch code, the output and exit handlers and the cancel
        /// paths.
        /// </summary>
        private sealed class ClaudeCliTurn {
            /// <summary>
            /// 0 while running, 1 once completed; changed only through MarkCompleted.
            /// </summary>
            private int completed;

            public ClaudeCliTurn(string streamId) {
                StreamId = streamId;
                Text = new StringBuilder();
                Stderr = new StringBuilder();
                StreamedMessageIds = new HashSet<string>();
            }

            public string StreamId { get; }
            public Process Process { get; set; }
            public ClaudeCliToolServer ToolServer { get; set; }
            public string ConfigPath { get; set; }
            public StringBuilder Text { get; }
            public StringBuilder Stderr { get; }
            /// <summary>
            /// Ids of messages that started any content block while streaming; their later complete
            /// assistant message is skipped so text isn't emitted twice.
            /// </summary>
            public HashSet<string> StreamedMessageIds { get; }
            public string CurrentMessageId { get; set; }
            /// <summary>
            /// Set when a new text block starts after existing text; Emit consumes it by inserting
            /// a blank line.
            /// </summary>
            public bool NeedsParagraphBreak { get; set; }
            /// <summary>
            /// Set from an assistant error line, read by HandleResult to add a sign-in hint.
            /// </summary>
            public bool AuthenticationFailed { get; set; }
            public bool IsCompleted => Volatile.Read(ref completed) == 1;

            /// <summary>
            /// Returns true only for the first caller, so exactly one of Finish, StopStreaming and
            /// Dispose performs cleanup for a turn.
            /// </summary>
            public bool MarkCompleted() {
                return Interlocked.Exchange(ref completed, 1) == 0;
            }
        }

        /// <summary>
        /// Works in the temp directory. PATH puts the executable's own directory before the search
        /// path, so programs the CLI starts by name resolve from the same places. Overrides are
        /// applied after PATH, so an override with the same key replaces it.
        /// </summary>
        private void StartProcess(ClaudeCliTurn turn, string executable, List<string> arguments, string prompt) {
            var environment = MelsaVel.Source.MCP.CodingAgents.CurrentEnvironment();
            var searchPath = MelsaVel.Source.MCP.CodingAgentCLI.SearchPath(MelsaVel.Source.MCP.CodingAgents.HomeDirectory(), environment);
            var start = MelsaVel.Source.MCP.CodingAgentCLI.CreateStartInfo(executable, arguments, environment, out var overrides);
            start.WorkingDirectory = Path.GetTempPath();
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Utf8NoBom;
            start.StandardErrorEncoding = Utf8NoBom;
            start.EnvironmentVariables["PATH"] = string.Join(Path.PathSeparator.ToString(), new[] { Path.GetDirectoryName(executable) ?? "" }.Concat(searchPath));
            if (overrides != null) {
                foreach (var pair in overrides) {
                    start.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }

            var process = new Process { StartInfo = start, EnableRaisingEvents = true };
            // A null Data marks the end of the stream and is ignored.
            process.OutputDataReceived += (_, e) => {
                if (e.Data != null) {
                    HandleLine(turn, e.Data);
                }
            };
            process.ErrorDataReceived += (_, e) => {
                if (e.Data != null) {
                    lock (turn) { turn.Stderr.AppendLine(e.Data); }
                }
            };
            // Runs on the thread pool; if a result line already finished the turn, HandleExit's
            // Finish does nothing.
            process.Exited += (_, _2) => {
                Task.Run(() => HandleExit(turn));
            };

            // Assigned before Start so Cleanup can reach the process even if a finish races the
            // launch.
            turn.Process = process;
            if (!process.Start()) {
                throw new Exception("Could not start Claude Code.");
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Write the prompt and close stdin on a background task so the
            // output pump is not stalled.
            var payload = Utf8NoBom.GetBytes(prompt);
            // Writes raw bytes to the base stream so the prompt keeps the chosen encoding; closing
            // stdin gives the end of input the CLI waits for. A failure is only logged and doesn't
            // end the turn here.
            Task.Run(() => {
                try {
                    var input = process.StandardInput.BaseStream;
                    input.Write(payload, 0, payload.Length);
                    input.Flush();
                    process.StandardInput.Close();
                }
                catch (Exception ex) {
                    AppDelegate.Logger("Failed to write to Claude Code stdin: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// The parameterless WaitForExit also waits for the redirected output handlers to drain, so
        /// every stdout line and all stderr are handled before this Finish. Streamed text, if any,
        /// still wins over the stderr message in Finish.
        /// </summary>
        private void HandleExit(ClaudeCliTurn turn) {
            try { turn.Process?.WaitForExit(); } catch (Exception) { }
            string stderr;
            lock (turn) { stderr = turn.Stderr.ToString().Trim(); }
            Finish(turn, stderr.Length == 0 ? "Claude Code exited before the response completed." : stderr);
        }

        /// <summary>
        /// Returns (exit code, trimmed stdout), or (-1, "") on start failure, timeout or exception;
        /// on timeout the process tree is killed. Stdin closes at once so a command that reads
        /// input sees end of file, and both pipes are read at the same time so neither can fill and
        /// block the child; stderr is drained and discarded.
        /// </summary>
        private static async Task<Tuple<int, string>> RunAsync(string executable, string[] arguments, int timeoutMs) {
            var environment = MelsaVel.Source.MCP.CodingAgents.CurrentEnvironment();
            var searchPath = MelsaVel.Source.MCP.CodingAgentCLI.SearchPath(MelsaVel.Source.MCP.CodingAgents.HomeDirectory(), environment);
            var start = MelsaVel.Source.MCP.CodingAgentCLI.CreateStartInfo(executable, arguments, environment, out var overrides);
            start.WorkingDirectory = MelsaVel.Source.MCP.CodingAgents.HomeDirectory();
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Utf8NoBom;
            start.StandardErrorEncoding = Utf8NoBom;
            start.EnvironmentVariables["PATH"] = string.Join(Path.PathSeparator.ToString(), new[] { Path.GetDirectoryName(executable) ?? "" }.Concat(searchPath));
            if (overrides != null) {
                foreach (var pair in overrides) {
                    start.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            try {
                using (var process = new Process { StartInfo = start }) {
                    if (!process.Start()) {
                        return Tuple.Create(-1, "");
                    }
                    process.StandardInput.Close();
                    var stdoutTask = process.StandardOutput.ReadToEndAsync();
                    var stderrTask = process.StandardError.ReadToEndAsync();
                    var exited = await Task.Run(() => process.WaitForExit(timeoutMs));
                    if (!exited) {
                        MelsaVel.Source.MCP.CodingAgentCLI.KillTree(process);
                        return Tuple.Create(-1, "");
                    }
                    var stdout = await stdoutTask;
                    await stderrTask;
                    return Tuple.Create(process.ExitCode, stdout.Trim());
                }
            }
            catch (Exception) {
                return Tuple.Create(-1, "");
            }
        }

        /// <summary>
        /// First non-empty line, trimmed; empty text gives "".
        /// </summary>
        private static string FirstLine(string text) {
            return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
        }

        /// <summary>
        /// Each turn gets a unique temp file holding {"mcpServers": servers}.
        /// </summary>
        private static string WriteMcpConfiguration(Dictionary<string, object> servers) {
            var path = Path.Combine(Path.GetTempPath(), "melsavel-claude-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object> { ["mcpServers"] = servers }), Utf8NoBom);
            return path;
        }

        /// <summary>
        /// Each stdout line is one JSON event; blank or unparsable lines, non-objects, lines
        /// without a string type and anything after completion are ignored. The root is cloned
        /// because the parsed document is disposed at the end of the using block.
        /// </summary>
        private void HandleLine(ClaudeCliTurn turn, string line) {
            if (string.IsNullOrWhiteSpace(line) || turn.IsCompleted) {
                return;
            }
            JsonElement root;
            try {
                using (var document = JsonDocument.Parse(line)) {
                    root = document.RootElement.Clone();
                }
            }
            catch (Exception) {
                return;
            }
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeValue) || typeValue.ValueKind != JsonValueKind.String) {
                return;
            }
            // Events with a non-empty parent_tool_use_id come from nested tool work and are
            // dropped, so only top-level agent output reaches the user.
            if (root.TryGetProperty("parent_tool_use_id", out var parent) && parent.ValueKind == JsonValueKind.String && (parent.GetString()?.Length ?? 0) > 0) {
                return;
            }

            switch (typeValue.GetString()) {
            case "system":
                // init carries the MCP connection status: log every server that
                // did not connect.
                if (StringValue(root, "subtype") == "init" && root.TryGetProperty("mcp_servers", out var servers) && servers.ValueKind == JsonValueKind.Array) {
                    foreach (var server in servers.EnumerateArray()) {
                        var status = StringValue(server, "status");
                        if (status != "connected") {
                            AppDelegate.Logger("Claude Code MCP server " + StringValue(server, "name") + ": " + status);
                        }
                    }
                }
                break;
            case "stream_event":
                if (root.TryGetProperty("event", out var streamEvent) && streamEvent.ValueKind == JsonValueKind.Object) {
                    HandleStreamEvent(turn, streamEvent);
                }
                break;
            case "assistant":
                // API error messages produce no text; only authentication_failed is remembered,
                // and the message shown comes from the later result line.
                if ((root.TryGetProperty("is_api_error_message", out var apiError) && apiError.ValueKind == JsonValueKind.True) || (root.TryGetProperty("error", out var errorValue) && errorValue.ValueKind == JsonValueKind.String)) {
                    if (StringValue(root, "error") == "authentication_failed") {
                        turn.AuthenticationFailed = true;
                    }
                    break;
                }
                if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object) {
                    HandleAssistantMessage(turn, message);
                }
                break;
            case "result":
                HandleResult(turn, root);
                break;
            }
        }

        // Text arrives once as raw deltas (the answer the user watches type) and
        // then again as complete assistant messages. Only the raw deltas are
        // emitted; the complete message is the fallback for text never streamed.
        private void HandleStreamEvent(ClaudeCliTurn turn, JsonElement streamEvent) {
            // message_start records the id that later content blocks mark as streamed.
            switch (StringValue(streamEvent, "type")) {
            case "message_start":
                turn.CurrentMessageId = streamEvent.TryGetProperty("message", out var message) ? StringValue(message, "id") : null;
                break;
            case "content_block_start":
                if (!streamEvent.TryGetProperty("content_block", out var block) || block.ValueKind != JsonValueKind.Object) {
                    break;
                }
                // The id is marked at the first block of any kind, tool_use included, so the
                // complete message with that id is skipped entirely.
                if (!string.IsNullOrEmpty(turn.CurrentMessageId)) {
                    turn.StreamedMessageIds.Add(turn.CurrentMessageId);
                }
                switch (StringValue(block, "type")) {
                case "text":
                    // For example, after "Found 3 rows." a new text block sets the flag, and the
                    // next delta is preceded by a blank line.
                    turn.NeedsParagraphBreak = turn.Text.Length > 0;
                    break;
                case "tool_use":
                    ReportTool(turn, StringValue(block, "name"));
                    break;
                }
                break;
            case "content_block_delta":
                if (streamEvent.TryGetProperty("delta", out var delta) && StringValue(delta, "type") == "text_delta") {
                    var text = StringValue(delta, "text");
                    if (!string.IsNullOrEmpty(text)) {
                        Emit(turn, text);
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Fallback for messages that never streamed; a message with no id is always treated as
        /// unstreamed.
        /// </summary>
        private void HandleAssistantMessage(ClaudeCliTurn turn, JsonElement message) {
            var id = StringValue(message, "id");
            if (id != null && turn.StreamedMessageIds.Contains(id)) {
                return;
            }
            if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) {
                return;
            }
            foreach (var block in content.EnumerateArray()) {
                switch (StringValue(block, "type")) {
                case "text": {
                    var text = StringValue(block, "text");
                    if (!string.IsNullOrEmpty(text)) {
                        turn.NeedsParagraphBreak = turn.Text.Length > 0;
                        Emit(turn, text);
                    }
                    break;
                }
                case "tool_use":
                    ReportTool(turn, StringValue(block, "name"));
                    break;
                }
            }
        }

        /// <summary>
        /// On error the message is taken from the result field, then from the errors array joined
        /// by newlines, then a generic text. Finish still prefers accumulated text, so once answer
        /// text has streamed the error isn't shown.
        /// </summary>
        private void HandleResult(ClaudeCliTurn turn, JsonElement result) {
            var error = result.TryGetProperty("is_error", out var isError) && isError.ValueKind == JsonValueKind.True;
            if (error || StringValue(result, "subtype") != "success") {
                var message = (StringValue(result, "result") ?? "").Trim();
                if (message.Length == 0 && result.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array) {
                    message = string.Join("\n", errors.EnumerateArray().Where(o => o.ValueKind == JsonValueKind.String).Select(o => o.GetString())).Trim();
                }
                if (message.Length == 0) {
                    message = "Claude Code returned an error.";
                }
                if (turn.AuthenticationFailed) {
                    message += "\nSign in to Claude Code in Preferences > AI Agent > Claude CLI.";
                }
                Finish(turn, message);
                return;
            }
            // The result text is used only if nothing streamed; if it is empty too, Finish(null)
            // reports an empty response.
            if (turn.Text.Length == 0) {
                var text = StringValue(result, "result");
                if (!string.IsNullOrEmpty(text)) {
                    Emit(turn, text);
                }
            }
            Finish(turn, null);
        }

        // NeedsParagraphBreak separates a new text block from the text it
        // followed, so the turn reads as one markdown document.
        private void Emit(ClaudeCliTurn turn, string text) {
            string content;
            lock (turn) {
                if (turn.NeedsParagraphBreak) {
                    turn.Text.Append("\n\n");
                    turn.NeedsParagraphBreak = false;
                }
                turn.Text.Append(text);
                content = turn.Text.ToString().Trim();
            }
            Notify(turn.StreamId, false, content);
        }

        /// <summary>
        /// Tool notes appear only before any answer text exists, replacing the placeholder; once
        /// text has streamed, tool calls are not shown.
        /// </summary>
        private void ReportTool(ClaudeCliTurn turn, string name) {
            if (string.IsNullOrEmpty(name) || turn.Text.Length > 0) {
                return;
            }
            // Only the segment after the last "__" is shown, so "mcp__melsavel__execute_query" is
            // displayed as "execute_query".
            var displayName = name.Split(new[] { "__" }, StringSplitOptions.None).Last();
            Notify(turn.StreamId, false, string.Format(Localizer.Localized("AI_Calling_tool_format"), displayName));
        }

        /// <summary>
        /// Acts only for the first completion. Cleanup runs before the final notice, so the process
        /// is already killed when listeners see it. Priority: accumulated text as a normal final,
        /// then the given error, then an empty-response error.
        /// </summary>
        private void Finish(ClaudeCliTurn turn, string error) {
            if (!turn.MarkCompleted()) {
                return;
            }
            Cleanup(turn);
            string final;
            lock (turn) { final = turn.Text.ToString().Trim(); }
            if (final.Length > 0) {
                Notify(turn.StreamId, true, final);
            }
            else if (error != null) {
                Notify(turn.StreamId, true, error, true);
            }
            else {
                Notify(turn.StreamId, true, "Claude Code returned an empty response.", true);
            }
        }

        /// <summary>
        /// Removes the turn from the map, stops the tool server, kills the process tree if it is
        /// still running and deletes the config file, ignoring any failure along the way.
        /// </summary>
        private void Cleanup(ClaudeCliTurn turn) {
            lock (_lock) { _turns.Remove(turn.StreamId); }
            turn.ToolServer?.Stop();
            var process = turn.Process;
            if (process != null) {
                try {
                    if (!process.HasExited) {
                        MelsaVel.Source.MCP.CodingAgentCLI.KillTree(process);
                    }
                }
                catch (Exception) { }
            }
            if (turn.ConfigPath != null) {
                try { File.Delete(turn.ConfigPath); } catch (Exception) { }
            }
        }

        private void Notify(string streamId, bool finish, string content, bool error = false) {
            OnDataStreaming?.Invoke(streamId, finish, content, error);
        }

        /// <summary>
        /// Null unless the element is an object whose property is a JSON string.
        /// </summary>
        private static string StringValue(JsonElement element, string name) {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>
        /// Database tools with a blank name are skipped, and their name and description are
        /// trimmed; parameters are serialized into a JSON element used as the input schema. Host
        /// tools are added unchanged after them.
        /// </summary>
        private static List<Dictionary<string, object>> ChatToolSpecs(DatabaseService databaseSv, IChatToolHost toolHost) {
            var specs = new List<Dictionary<string, object>>();
            foreach (var tool in databaseSv.GetAITools()) {
                var name = tool.Name.Trim();
                if (name.Length == 0) {
                    continue;
                }
                specs.Add(new Dictionary<string, object> { ["name"] = name, ["description"] = tool.Description.Trim(), ["inputSchema"] = JsonSerializer.SerializeToElement(tool.Parameters) });
            }
            IReadOnlyList<ChatHostTool> hostTools = toolHost?.ChatTools ?? Array.Empty<ChatHostTool>();
            foreach (var hostTool in hostTools) {
                specs.Add(new Dictionary<string, object> { ["name"] = hostTool.Name, ["description"] = hostTool.Description, ["inputSchema"] = hostTool.InputSchema });
            }
            return specs;
        }

        /// <summary>
        /// Parts are joined with blank lines. The connection block lists only non-blank fields and
        /// appears only when a connection is set.
        /// </summary>
        private static string BridgePrompt(EmbedData data, DatabaseService databaseSv) {
            var parts = new List<string> {
                "Use this MelsaVel chat as the source of truth. Answer SQL and database questions directly and briefly.",
                "You are running inside the MelsaVel AI chat. Do not execute shell commands, edit files, or use tools other than the MelsaVel MCP tools.",
                "The \"melsavel\" MCP server gives you database access. Use execute_read_query for read-only SQL and execute_query only when non-read SQL is necessary. MelsaVel asks the user for approval and applies its safe-mode flow before running unsafe queries.",
            };
            var connection = databaseSv.connection;
            if (connection != null) {
                var lines = new List<string> { "The user's current connection:" };
                if (!string.IsNullOrWhiteSpace(connection.Name)) {
                    lines.Add("- name: " + connection.Name);
                }
                if (!string.IsNullOrWhiteSpace(connection.ID)) {
                    lines.Add("- connectionId: " + connection.ID);
                }
                if (!string.IsNullOrWhiteSpace(databaseSv.AIDriverName())) {
                    lines.Add("- driver: " + databaseSv.AIDriverName());
                }
                if (!string.IsNullOrWhiteSpace(databaseSv.AICurrentDatabaseName())) {
                    lines.Add("- database: " + databaseSv.AICurrentDatabaseName());
                }
                lines.Add("Run queries against this connection unless the user asks otherwise.");
                parts.Add(string.Join("\n", lines));
            }
            parts.Add("Conversation:");
            AddConversation(parts, data);
            return string.Join("\n\n", parts);
        }

        /// <summary>
        /// The tool names here are those served by the direct tool server.
        /// </summary>
        private static string ChatToolsPrompt(EmbedData data) {
            var parts = new List<string> {
                "Use this MelsaVel chat as the source of truth. Answer SQL and database questions directly and briefly.",
                "Use connection_status to inspect the current connection. Use read_query for read-only SQL or read-only multi-statement scripts when batching reads improves performance. Use execute_query only when non-read SQL is necessary; pass a multi-statement script when batching work improves performance. MelsaVel applies the workspace safe-mode warning/password/Touch ID flow to read_query when safe mode is enabled. MelsaVel will request explicit user approval and then apply the same workspace safe-mode flow before executing non-read SQL. Do not execute shell commands or edit files.",
                "Conversation:",
            };
            AddConversation(parts, data);
            return string.Join("\n\n", parts);
        }

        /// <summary>
        /// Empty history entries are skipped, and any role other than assistant is labelled User.
        /// Database context comes after the history, and the question is always last; for example,
        /// histories [user "hi", assistant ""] add only "User:\nhi" before it.
        /// </summary>
        private static void AddConversation(List<string> parts, EmbedData data) {
            foreach (AIMessageModel history in data.Histories) {
                var content = (history.Content ?? "").Trim();
                if (content.Length == 0) {
                    continue;
                }
                var isAssistant = string.Equals(history.Role, "assistant", StringComparison.OrdinalIgnoreCase);
                parts.Add((isAssistant ? "Assistant:\n" : "User:\n") + content);
            }
            if (!string.IsNullOrWhiteSpace(data.Prompt)) {
                parts.Add("Database context:\n" + data.Prompt.Trim());
            }
            parts.Add("User:\n" + data.Question.Trim());
        }

        /// <summary>
        /// Raised from process and thread-pool threads, not from the caller's thread.
        /// </summary>
        public event OnDataStreamingEventHandler OnDataStreaming;
        /// <summary>
        /// Guards only the _turns map; each turn's own lock guards its Text and Stderr.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by stream id; a new stream with the same id replaces the old entry.
        /// </summary>
        private readonly Dictionary<string, ClaudeCliTurn> _turns = new Dictionary<string, ClaudeCliTurn>();
    }
}
