/*
 * Drives an external coding-agent CLI through child processes: short status, sign-in and sign-out
 * commands go through RunAsync or a kept sign-in process, and each question runs one exec process
 * whose JSON event lines become the streamed answer. Every question gets a CodexTurn stored in
 * _turns under its stream id; output events, the process exit, StopStreaming and Dispose all race
 * to complete it, and the turn's once-only flag lets exactly one of them clean up and, except for
 * Dispose, send the final message. Answers to questions leave only through OnDataStreaming, raised
 * on process and thread-pool threads. The found executable and the model catalog are cached under
 * _lock until reset or invalidated, and one sign-in process is kept until the next sign-in, a
 * logout or Dispose.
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

namespace MelsaVel.Source.Service.AIChat.Service
{
    /// <summary>
    /// AI agent backed by the Codex CLI (codex). Each question runs "codex exec --json" in a
    /// read-only sandbox; the CLI reaches the database through the MelsaVel MCP server when one
    /// is set up, and its JSON events are relayed as the streamed answer. The CLI names a thread
    /// on its first answer, and later questions of the chat resume that thread.
    /// </summary>
    public class CodexCliService : IDisposable
    {
        /// <summary>
        /// streamId ties a message to its question; finish marks the last message for that
        /// question, and error is set only together with finish to mark that last text as a
        /// failure.
        /// </summary>
        public delegate void OnDataStreamingEventHandler(string streamId, bool finish, string content, bool error = false);

        /// <summary>
        /// Applies to --version, login status and logout; a command still running after 15 seconds
        /// is killed and reported as exit code -1.
        /// </summary>
        private const int StatusTimeoutMs = 15000;
        /// <summary>
        /// How long StartChatGptLoginAsync waits for the sign-in address before returning an empty
        /// one; the process itself keeps running after that.
        /// </summary>
        private const int LoginUrlTimeoutMs = 30000;
        /// <summary>
        /// Without a byte order mark, the prompt written to stdin and the decoded output begin with
        /// their first real character.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// The models offered while the CLI has not named its own.
        /// </summary>
        private static readonly string[] FallbackModels = new[] { "gpt-5-codex", "gpt-5" };

        /// <summary>
        /// Raised from process reader threads and thread-pool tasks, never marshalled to the
        /// caller's thread.
        /// </summary>
        public event OnDataStreamingEventHandler OnDataStreaming;

        /// <summary>
        /// Guards _turns, both caches, fallbackRefreshAttempted and loginProcess; a turn's own text
        /// and stderr are guarded by locking the turn instead.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// One entry per running question, keyed by stream id; a new question with the same id
        /// replaces the older entry.
        /// </summary>
        private readonly Dictionary<string, CodexTurn> _turns = new Dictionary<string, CodexTurn>();
        private string cachedExecutable;
        /// <summary>
        /// Kept apart from cachedExecutable so that a search which found nothing, a null result, is
        /// cached too.
        /// </summary>
        private bool executableCached;
        private CodexModelCatalog cachedCatalog;
        /// <summary>
        /// Set once a fallback catalog has been rebuilt on request, so later refresh requests get
        /// the cached one until ResetFallbackCatalogRefreshAttempt.
        /// </summary>
        private bool fallbackRefreshAttempted;
        /// <summary>
        /// The running sign-in process, owned here until StopLogin kills and disposes it.
        /// </summary>
        private Process loginProcess;

        public static List<string> GetDefaultModels()
        {
            // A new list each call, so callers can change it without touching FallbackModels.
            return FallbackModels.ToList();
        }

        /// <summary>
        /// The tier as the CLI takes it: "normal" is "default" and "fast" is "priority"; other
        /// values are trimmed and lower-cased, blank stays blank.
        /// </summary>
        public static string PayloadServiceTier(string serviceTier)
        {
            // Example: " Fast " becomes "fast" and then "priority"; null becomes "", which
            // EmbedAndStreamAsync treats as no tier.
            var tier = (serviceTier ?? "").Trim().ToLowerInvariant();
            return tier switch
            {
                "normal" => "default",
                "fast" => "priority",
                _ => tier,
            };
        }

        /// <summary>
        /// Where a Microsoft Store install of Codex puts codex.exe: the app execution alias and
        /// the package folders under WindowsApps.
        /// </summary>
        public static IEnumerable<string> StorePackageCandidates()
        {
            // Only candidate paths are collected; none is checked for existence here.
            var candidates = new List<string>();
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(local))
            {
                // The alias path is added whether or not the folder exists, so callers must check
                // it.
                candidates.Add(Path.Combine(local, "Microsoft", "WindowsApps", "codex.exe"));
            }
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(programFiles))
            {
                try
                {
                    var windowsApps = Path.Combine(programFiles, "WindowsApps");
                    if (Directory.Exists(windowsApps))
                    {
                        // Each matching package folder adds three paths in this order, deepest
                        // first.
                        foreach (var package in Directory.GetDirectories(windowsApps, "OpenAI.Codex*"))
                        {
                            candidates.Add(Path.Combine(package, "app", "resources", "codex.exe"));
                            candidates.Add(Path.Combine(package, "app", "codex.exe"));
                            candidates.Add(Path.Combine(package, "codex.exe"));
                        }
                    }
                }
                catch (Exception)
                {
                    // WindowsApps is often not listable; the alias above still counts.
                }
            }
            // An unlistable WindowsApps folder still leaves the alias path in the list.
            return candidates;
        }

        /// <summary>
        /// A configured Host must be an existing absolute path; otherwise the CLI is searched for
        /// like the other coding agents. The result is kept until ResetExecutableCache.
        /// </summary>
        public string FindExecutable(AIVendorModel vendor)
        {
            lock (_lock)
            {
                // A cached null is returned as well, so a missing CLI is not searched for again
                // until ResetExecutableCache.
                if (executableCached) return cachedExecutable;
            }
            // The search runs outside the lock, so two first calls can both search; whichever
            // writes last fills the cache.
            string found;
            var host = (vendor?.Host ?? "").Trim();
            if (host.Length > 0)
            {
                // A relative path or a file that does not exist gives null, and an exception from
                // a malformed path gives null as well.
                try { found = Path.IsPathRooted(host) && File.Exists(host) ? host : null; }
                catch (Exception) { found = null; }
            }
            else
            {
                var environment = MelsaVel.Source.MCP.CodingAgents.CurrentEnvironment();
                var home = MelsaVel.Source.MCP.CodingAgents.HomeDirectory();
                // Searched with the user's home directory and the search path built from the
                // current environment.
                found = MelsaVel.Source.MCP.CodingAgentCLI.Executable(MelsaVel.Source.MCP.CodingAgent.Codex, MelsaVel.Source.MCP.CodingAgentCLI.SearchPath(home, environment), home);
            }
            // The result is stored even when null, and stays until ResetExecutableCache.
            lock (_lock)
            {
                cachedExecutable = found;
                executableCached = true;
            }
            return found;
        }

        public void ResetExecutableCache()
        {
            lock (_lock)
            {
                cachedExecutable = null;
                executableCached = false;
            }
        }

        public async Task<CodexCliStatus> RefreshStatusAsync(AIVendorModel vendor)
        {
            // A null executable skips both commands and reports not_found.
            var executable = FindExecutable(vendor);
            if (executable == null)
            {
                return new CodexCliStatus { StatusCode = "not_found" };
            }
            var status = new CodexCliStatus { Path = executable };
            // Item1 is the exit code, or -1 when the process could not start, timed out or threw;
            // Item2 is stdout and stderr merged.
            var version = await RunAsync(executable, new[] { "--version" }, StatusTimeoutMs);
            if (version.Item1 != 0)
            {
                status.StatusCode = "not_executable";
                status.StatusText = version.Item2.Trim();
                return status;
            }
            // The version is the first non-empty line of that output.
            status.Version = FirstLine(version.Item2);
            status.IsUsable = true;
            status.StatusCode = "installed";
            // From here the CLI counts as usable even if the login check fails.
            var login = await RunAsync(executable, new[] { "login", "status" }, StatusTimeoutMs);
            var text = login.Item2.Trim();
            // StatusText holds only the first line of the login output.
            status.StatusText = FirstLine(text);
            // "codex login status" exits 0 only when signed in, and says how: "Logged in using
            // ChatGPT" or "Logged in using an API key ...".
            if (login.Item1 == 0 && text.IndexOf("logged in", StringComparison.OrdinalIgnoreCase) >= 0
                && text.IndexOf("not logged in", StringComparison.OrdinalIgnoreCase) < 0)
            {
                status.IsLoggedIn = true;
                status.StatusCode = "logged_in";
                // AuthMode stays unset when the text names neither way of signing in.
                if (text.IndexOf("chatgpt", StringComparison.OrdinalIgnoreCase) >= 0)
                    status.AuthMode = "chatgpt";
                else if (text.IndexOf("api key", StringComparison.OrdinalIgnoreCase) >= 0)
                    status.AuthMode = "apikey";
            }
            else if (login.Item1 >= 0)
            {
                // Reached for any real exit code that did not show a sign-in; a -1 from RunAsync,
                // a start failure or timeout, keeps the code "installed".
                status.StatusCode = "not_logged_in";
            }
            return status;
        }

        /// <summary>
        /// Starts "codex login", which serves the ChatGPT sign-in on this machine until the
        /// browser comes back, and returns the address it prints. The process keeps running; a
        /// new sign-in or a logout ends it.
        /// </summary>
        public async Task<CodexCliLoginResult> StartChatGptLoginAsync(AIVendorModel vendor)
        {
            var executable = FindExecutable(vendor);
            if (executable == null)
            {
                // An empty result, whose AuthUrl is not set here, tells the caller no sign-in was
                // started.
                return new CodexCliLoginResult();
            }
            // Any earlier sign-in process is stopped first, so at most one is kept.
            StopLogin();
            var start = StartInfo(executable, new[] { "login" });
            var process = new Process { StartInfo = start, EnableRaisingEvents = true };
            var url = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            DataReceivedEventHandler onLine = (_, e) =>
            {
                if (e.Data == null) return;
                var index = e.Data.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    // TrySetResult lets only the first address count; later lines and the exit
                    // handler change nothing.
                    url.TrySetResult(e.Data.Substring(index).Trim().Split(' ')[0]);
                }
            };
            process.OutputDataReceived += onLine;
            process.ErrorDataReceived += onLine;
            // An exit before any address completes the wait with "", so it does not run out the
            // full timeout.
            process.Exited += (_, _) => url.TrySetResult("");
            if (!process.Start())
            {
                return new CodexCliLoginResult();
            }
            // Stored only after a successful start, so StopLogin only ever sees a started process.
            lock (_lock) { loginProcess = process; }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // stdin is closed at once; the sign-in command gets no input.
            process.StandardInput.Close();
            // Whichever comes first wins: the address, an early exit giving "", or the 30-second
            // delay also giving "".
            var finished = await Task.WhenAny(url.Task, Task.Delay(LoginUrlTimeoutMs));
            return new CodexCliLoginResult { AuthUrl = finished == url.Task ? url.Task.Result : "" };
        }

        public async Task LogoutAsync(AIVendorModel vendor)
        {
            // The sign-in process is stopped even when no executable is found.
            StopLogin();
            var executable = FindExecutable(vendor);
            if (executable == null)
            {
                return;
            }
            // The logout command's exit code and output are ignored.
            await RunAsync(executable, new[] { "logout" }, StatusTimeoutMs);
        }

        private void StopLogin()
        {
            Process process;
            lock (_lock)
            {
                // Taken and cleared under the lock, so two StopLogin calls cannot both kill and
                // dispose the same process.
                process = loginProcess;
                loginProcess = null;
            }
            if (process == null) return;
            try
            {
                // Only a process still running is passed to KillTree; HasExited can itself throw,
                // and that is ignored.
                if (!process.HasExited) MelsaVel.Source.MCP.CodingAgentCLI.KillTree(process);
            }
            catch (Exception) { }
            // Disposed whether or not ending it worked.
            process.Dispose();
        }

        public bool HasCachedModelCatalog
        {
            get { lock (_lock) { return cachedCatalog != null; } }
        }

        public bool CachedModelCatalogUsesFallback
        {
            get { lock (_lock) { return cachedCatalog != null && cachedCatalog.UsesFallback; } }
        }

        public void InvalidateModelCatalog()
        {
            lock (_lock) { cachedCatalog = null; }
        }

        public void ResetFallbackCatalogRefreshAttempt()
        {
            lock (_lock) { fallbackRefreshAttempted = false; }
        }

        /// <summary>
        /// The cached catalog, or a new one. A fallback catalog is rebuilt once when asked to
        /// refresh it (ResetFallbackCatalogRefreshAttempt allows another try). The catalog lists
        /// the model set in the CLI's config.toml first, then the built-in models.
        /// </summary>
        public Task<CodexModelCatalog> GetModelCatalogAsync(AIVendorModel vendor, bool refreshFallback)
        {
            lock (_lock)
            {
                // The cache is kept unless it is a fallback and a refresh was asked for and not
                // tried yet. Example: fallback, refreshFallback true, not attempted gives a
                // rebuild; the same call again finds the attempt made and gets the cache.
                if (cachedCatalog != null && (!cachedCatalog.UsesFallback || !refreshFallback || fallbackRefreshAttempted))
                {
                    return Task.FromResult(cachedCatalog);
                }
                if (refreshFallback)
                {
                    // Marked under the lock before building, so a second refresh request arriving
                    // during this build gets the existing cached catalog.
                    fallbackRefreshAttempted = true;
                }
            }
            // Built on the thread pool because it reads a file; the result replaces whatever is
            // cached when it finishes.
            return Task.Run(() =>
            {
                var catalog = BuildCatalog();
                lock (_lock) { cachedCatalog = catalog; }
                return catalog;
            });
        }

        /// <summary>
        /// After an answer went through, the CLI is known to work, so a fallback catalog is built
        /// again.
        /// </summary>
        public Task<CodexModelCatalog> HealModelCatalogAfterSuccessfulSendAsync(AIVendorModel vendor)
        {
            // Dropping the cache first forces a rebuild; passing false leaves the attempt flag
            // neither checked nor set.
            InvalidateModelCatalog();
            return GetModelCatalogAsync(vendor, false);
        }

        private static CodexModelCatalog BuildCatalog()
        {
            var models = new List<string>();
            // A model set in the CLI's config comes first in the list.
            var configured = ConfiguredModel();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                models.Add(configured);
            }
            foreach (var model in FallbackModels)
            {
                // Duplicates are skipped case-insensitively. Example: configured "GPT-5" gives
                // "GPT-5" and "gpt-5-codex" only.
                if (!models.Contains(model, StringComparer.OrdinalIgnoreCase)) models.Add(model);
            }
            // Every catalog built here is marked as fallback, since the list is assembled locally
            // rather than read from the CLI.
            return new CodexModelCatalog { Models = models, UsesFallback = true };
        }

        /// <summary>
        /// The top-level model = "..." line of the CLI's config.toml (CODEX_HOME or ~/.codex).
        /// </summary>
        private static string ConfiguredModel()
        {
            try
            {
                var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
                if (string.IsNullOrWhiteSpace(codexHome))
                {
                    // Without CODEX_HOME, the folder ".codex" under the home directory is used.
                    codexHome = Path.Combine(MelsaVel.Source.MCP.CodingAgents.HomeDirectory(), ".codex");
                }
                var path = Path.Combine(codexHome, "config.toml");
                // A missing config file means no configured model.
                if (!File.Exists(path)) return null;
                foreach (var raw in File.ReadLines(path))
                {
                    var line = raw.Trim();
                    // Keys after the first table header belong to that table.
                    if (line.StartsWith("[")) break;
                    // Skips keys that only start with "model", such as model_reasoning_effort; the
                    // exact-key check below rejects others like "models".
                    if (!line.StartsWith("model") || line.StartsWith("model_")) continue;
                    var equals = line.IndexOf('=');
                    if (equals < 0 || line.Substring(0, equals).Trim() != "model") continue;
                    // Example: model = "abc" gives abc; single quotes are trimmed the same way.
                    return line.Substring(equals + 1).Trim().Trim('"', '\'');
                }
            }
            catch (Exception) { }
            // Any read error also ends here with no configured model.
            return null;
        }

        /// <summary>
        /// Every Codex model takes the low, medium and high efforts; models of the "max" line
        /// also take xhigh. The service tiers are the normal and the priority (fast) one.
        /// </summary>
        public CodexModelConfig GetModelConfig(string model)
        {
            var config = new CodexModelConfig();
            config.Options.Add(new CodexReasoningOption { Value = "low", Label = "Low" });
            config.Options.Add(new CodexReasoningOption { Value = "medium", Label = "Medium" });
            config.Options.Add(new CodexReasoningOption { Value = "high", Label = "High" });
            // "max" matches anywhere in the model name, ignoring case.
            if ((model ?? "").IndexOf("max", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                config.Options.Add(new CodexReasoningOption { Value = "xhigh", Label = "Extra high" });
            }
            // These ids are the values PayloadServiceTier produces for "normal" and "fast".
            config.SpeedOptions.Add(new CodexSpeedOption { Id = "default", Name = "Normal" });
            config.SpeedOptions.Add(new CodexSpeedOption { Id = "priority", Name = "Fast" });
            return config;
        }

        /// <summary>
        /// Runs one question. threadId continues an earlier answer's thread; onThreadId gets the
        /// thread the CLI names. The outcome reaches the caller only through OnDataStreaming.
        /// </summary>
        public async void EmbedAndStreamAsync(string streamId, string apiKey, AIVendorModel vendor, string model, EmbedData data,
            string reasoningEffort, string serviceTier, string threadId, Action<string> onThreadId)
        {
            // Registered before anything is awaited, so StopStreaming can find the turn at once.
            var turn = new CodexTurn(streamId, onThreadId);
            lock (_lock) { _turns[streamId] = turn; }
            try
            {
                // A placeholder goes out first; each later non-final message carries the whole
                // answer so far, not a delta.
                Notify(streamId, false, Localizer.Localized("AI_Thinking_dots"));
                // Run on the thread pool because a first search touches the disk.
                var executable = await Task.Run(() => FindExecutable(vendor));
                if (executable == null)
                {
                    // The message depends on whether a path was configured; a null vendor throws
                    // here and is finished by the catch instead.
                    Finish(turn, string.IsNullOrWhiteSpace(vendor.Host)
                        ? "Codex CLI not found. Set its path in AI settings."
                        : "Invalid Codex CLI path. Choose an executable file in AI settings.");
                    return;
                }
                var resume = !string.IsNullOrWhiteSpace(threadId);
                // The working directory is the temp folder, which need not be a git repository,
                // hence the skip option; the sandbox keeps the run read-only.
                var arguments = new List<string> { "exec", "--json", "--skip-git-repo-check", "--sandbox", "read-only" };
                var selectedModel = (model ?? "").Trim();
                // Blank or "default" leaves the CLI's own model choice.
                if (selectedModel.Length > 0 && selectedModel != "default")
                {
                    arguments.AddRange(new[] { "--model", selectedModel });
                }
                if (!string.IsNullOrWhiteSpace(reasoningEffort))
                {
                    // -c sets one config key from a TOML value. Example: " High " gives
                    // model_reasoning_effort="high".
                    arguments.AddRange(new[] { "-c", "model_reasoning_effort=" + TomlString(reasoningEffort.Trim().ToLowerInvariant()) });
                }
                var tier = PayloadServiceTier(serviceTier);
                // The normal tier adds nothing, leaving the CLI's default.
                if (tier.Length > 0 && tier != "default")
                {
                    arguments.AddRange(new[] { "-c", "service_tier=" + TomlString(tier) });
                }
                // A manifest needs a string name and a string command; args that are not a string
                // array count as none. Example: name m, command x, args a and b give
                // mcp_servers.m.command="x" and mcp_servers.m.args=["a","b"].
                foreach (var manifest in MCP.MCPAppIntegration.MelsaVelMCPServers())
                {
                    if (manifest.TryGetValue("name", out var name) && name is string serverName && manifest.TryGetValue("command", out var command) && command is string serverCommand)
                    {
                        var args = manifest.TryGetValue("args", out var value) && value is string[] strings ? strings : new string[0];
                        arguments.AddRange(new[] { "-c", $"mcp_servers.{serverName}.command=" + TomlString(serverCommand) });
                        arguments.AddRange(new[] { "-c", $"mcp_servers.{serverName}.args=[" + string.Join(",", args.Select(TomlString)) + "]" });
                    }
                }
                if (resume)
                {
                    // All options come before "resume", which takes the thread id as its argument.
                    arguments.AddRange(new[] { "resume", threadId.Trim() });
                }
                // "-" reads the prompt from stdin.
                arguments.Add("-");
                // Returns once the process runs; the answer arrives through output events and the
                // exit handler.
                StartProcess(turn, executable, arguments, Prompt(data, resume), apiKey);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed start, ends the turn with its message as the
                // error.
                Finish(turn, ex.Message);
            }
        }

        public void StopStreaming(string streamId)
        {
            CodexTurn turn;
            lock (_lock) { _turns.TryGetValue(streamId, out turn); }
            // Only the first to complete the turn cleans it up; a turn already finished is left
            // alone.
            if (turn != null && turn.MarkCompleted())
            {
                Cleanup(turn);
            }
            // The cancelled message is sent even when no turn was found or it had already
            // finished.
            Notify(streamId, true, Localizer.Localized("AI_Cancelled"), true);
        }

        public void Dispose()
        {
            List<CodexTurn> turns;
            // Copied under the lock because Cleanup removes entries from _turns.
            lock (_lock) { turns = _turns.Values.ToList(); }
            foreach (var turn in turns)
            {
                // Turns ended here get no final message through OnDataStreaming.
                if (turn.MarkCompleted()) Cleanup(turn);
            }
            StopLogin();
        }

        private sealed class CodexTurn
        {
            /// <summary>
            /// 0 until the first MarkCompleted call sets it to 1.
            /// </summary>
            private int completed;

            public CodexTurn(string streamId, Action<string> onThreadId)
            {
                StreamId = streamId;
                OnThreadId = onThreadId;
            }

            public string StreamId { get; }
            public Action<string> OnThreadId { get; }
            /// <summary>
            /// Set before the process starts so HandleExit and Cleanup can reach it.
            /// </summary>
            public Process Process { get; set; }
            /// <summary>
            /// Agent messages joined by blank lines; read and written only while locked on the
            /// turn.
            /// </summary>
            public StringBuilder Text { get; } = new StringBuilder();
            public StringBuilder Stderr { get; } = new StringBuilder();
            /// <summary>
            /// The message of the last "error" event; HandleExit prefers it over stderr.
            /// </summary>
            public string Error { get; set; }

            /// <summary>
            /// An atomic swap, so exactly one caller ever gets true, whatever thread it runs on.
            /// </summary>
            public bool MarkCompleted() => Interlocked.Exchange(ref completed, 1) == 0;
        }

        /// <summary>
        /// A new thread gets the whole chat so far; a resumed one has it already and gets the
        /// database context and the question.
        /// </summary>
        private static string Prompt(EmbedData data, bool resume)
        {
            var parts = new List<string>
            {
                "You are running inside the MelsaVel AI chat. Answer SQL and database questions directly and briefly. Do not execute shell commands or edit files; use only the MelsaVel MCP tools for database access.",
            };
            // A resumed thread already holds the chat, so the history is left out.
            if (!resume)
            {
                // Empty messages are skipped, and any role other than assistant is labelled User.
                foreach (AIMessageModel history in data.Histories)
                {
                    var content = (history.Content ?? "").Trim();
                    if (content.Length == 0) continue;
                    var isAssistant = string.Equals(history.Role, "assistant", StringComparison.OrdinalIgnoreCase);
                    parts.Add((isAssistant ? "Assistant:\n" : "User:\n") + content);
                }
            }
            if (!string.IsNullOrWhiteSpace(data.Prompt))
            {
                parts.Add("Database context:\n" + data.Prompt.Trim());
            }
            parts.Add("User:\n" + (data.Question ?? "").Trim());
            // Parts are separated by blank lines, with the instruction first and the question
            // last.
            return string.Join("\n\n", parts);
        }

        private ProcessStartInfo StartInfo(string executable, IReadOnlyList<string> arguments)
        {
            var environment = MelsaVel.Source.MCP.CodingAgents.CurrentEnvironment();
            var searchPath = MelsaVel.Source.MCP.CodingAgentCLI.SearchPath(MelsaVel.Source.MCP.CodingAgents.HomeDirectory(), environment);
            var start = MelsaVel.Source.MCP.CodingAgentCLI.CreateStartInfo(executable, arguments, environment, out var overrides);
            // The temp folder keeps the run outside any project directory; RunAsync changes this
            // to the home directory.
            start.WorkingDirectory = Path.GetTempPath();
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Utf8NoBom;
            start.StandardErrorEncoding = Utf8NoBom;
            // The executable's own folder goes in front of the search path. Example: a CLI in
            // folder A with search path p and q gives A, p, q joined by the platform's separator.
            start.EnvironmentVariables["PATH"] = string.Join(Path.PathSeparator.ToString(), new[] { Path.GetDirectoryName(executable) ?? "" }.Concat(searchPath));
            // Overrides from CreateStartInfo are applied last, so they can replace PATH as well.
            if (overrides != null)
            {
                foreach (var pair in overrides)
                {
                    start.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            return start;
        }

        private void StartProcess(CodexTurn turn, string executable, List<string> arguments, string prompt, string apiKey)
        {
            var start = StartInfo(executable, arguments);
            // A key given in the AI settings is handed to the CLI the way it reads one.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // A blank key leaves the environment unchanged, so the CLI falls back on its own
                // sign-in.
                start.EnvironmentVariables["CODEX_API_KEY"] = apiKey;
            }
            var process = new Process { StartInfo = start, EnableRaisingEvents = true };
            // Lines arrive on a reader thread, one JSON event per line.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null) HandleLine(turn, e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (turn) { turn.Stderr.AppendLine(e.Data); }
                }
            };
            // Exited fires on its own thread; HandleExit does nothing visible if turn.completed
            // already finished the turn.
            process.Exited += (_, _) => Task.Run(() => HandleExit(turn));
            turn.Process = process;
            // The exception reaches EmbedAndStreamAsync's catch, which finishes the turn with this
            // message.
            if (!process.Start())
            {
                throw new Exception("Could not start Codex CLI.");
            }
            // Reading starts before the prompt is written, so a full output pipe cannot stall the
            // write.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var payload = Utf8NoBom.GetBytes(prompt);
            // Closing stdin after the prompt marks its end for the "-" argument; a write failure
            // is only logged, and the exit handler ends the turn.
            Task.Run(() =>
            {
                try
                {
                    var input = process.StandardInput.BaseStream;
                    input.Write(payload, 0, payload.Length);
                    input.Flush();
                    process.StandardInput.Close();
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger("Failed to write to Codex CLI stdin: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// The JSON events of "codex exec --json": thread.started names the thread, a started
        /// tool item shows a notice while no text exists, a completed agent_message adds its text,
        /// turn.completed ends the answer, turn.failed and error carry the failure.
        /// </summary>
        private void HandleLine(CodexTurn turn, string line)
        {
            JsonElement root;
            try
            {
                using var document = JsonDocument.Parse(line);
                // Cloned because the document is disposed when the using block ends.
                root = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Lines that are not JSON are ignored.
                return;
            }
            switch (StringValue(root, "type"))
            {
                case "thread.started":
                    var threadId = StringValue(root, "thread_id");
                    // OnThreadId runs on the output reader thread, before any answer text.
                    if (!string.IsNullOrEmpty(threadId)) turn.OnThreadId?.Invoke(threadId);
                    break;
                case "item.started":
                    if (root.TryGetProperty("item", out var started))
                    {
                        var type = StringValue(started, "type");
                        // A tool notice is shown only while no answer text exists.
                        if (type == "mcp_tool_call")
                            ReportTool(turn, StringValue(started, "tool"));
                        else if (type == "command_execution")
                            ReportTool(turn, StringValue(started, "command"));
                    }
                    break;
                case "item.completed":
                    if (root.TryGetProperty("item", out var item) && StringValue(item, "type") == "agent_message")
                    {
                        var text = StringValue(item, "text");
                        // Each completed agent message is appended and the whole text resent.
                        if (!string.IsNullOrEmpty(text)) Emit(turn, text);
                    }
                    break;
                case "turn.completed":
                    // With a null error, Finish sends the text, or the empty-response message if
                    // there is none.
                    Finish(turn, null);
                    break;
                case "turn.failed":
                    // A failure without a string message falls back to the generic text.
                    Finish(turn, root.TryGetProperty("error", out var failure) ? StringValue(failure, "message") ?? "Codex CLI returned an error." : "Codex CLI returned an error.");
                    break;
                case "error":
                    // An error event does not end the turn; its message waits for HandleExit or
                    // turn.failed.
                    turn.Error = StringValue(root, "message");
                    break;
            }
        }

        private void HandleExit(CodexTurn turn)
        {
            // Waiting without a timeout also lets the redirected output readers finish before
            // stderr is read.
            try { turn.Process?.WaitForExit(); } catch (Exception) { }
            string stderr;
            lock (turn) { stderr = turn.Stderr.ToString().Trim(); }
            var error = !string.IsNullOrWhiteSpace(turn.Error) ? turn.Error : stderr;
            // Example: no error event and empty stderr give "exited before the response
            // completed"; if the turn already finished, Finish returns at once.
            Finish(turn, error.Length == 0 ? "Codex CLI exited before the response completed." : error);
        }

        private void Emit(CodexTurn turn, string text)
        {
            string content;
            lock (turn)
            {
                if (turn.Text.Length > 0) turn.Text.Append("\n\n");
                turn.Text.Append(text);
                // Cumulative text. Example: messages A then B send "A", then "A", a blank line,
                // "B".
                content = turn.Text.ToString().Trim();
            }
            Notify(turn.StreamId, false, content);
        }

        private void ReportTool(CodexTurn turn, string name)
        {
            lock (turn)
            {
                // Once answer text exists, tool notices stop, so a notice never follows the
                // answer.
                if (string.IsNullOrEmpty(name) || turn.Text.Length > 0) return;
            }
            Notify(turn.StreamId, false, string.Format(Localizer.Localized("AI_Calling_tool_format"), name));
        }

        /// <summary>
        /// Only the first call counts. The answer's text wins over an error; with neither, the
        /// answer was empty.
        /// </summary>
        private void Finish(CodexTurn turn, string error)
        {
            // A second call for the same turn, from exit or from events, returns here without a
            // message.
            if (!turn.MarkCompleted()) return;
            Cleanup(turn);
            string final;
            lock (turn) { final = turn.Text.ToString().Trim(); }
            // Any answer text wins, so a failure after part of an answer still ends as a normal,
            // non-error message.
            if (final.Length > 0)
                Notify(turn.StreamId, true, final);
            else if (error != null)
                Notify(turn.StreamId, true, error, true);
            else
                Notify(turn.StreamId, true, "Codex CLI returned an empty response.", true);
        }

        private void Cleanup(CodexTurn turn)
        {
            // Removed first, so StopStreaming and Dispose no longer find the turn.
            lock (_lock) { _turns.Remove(turn.StreamId); }
            var process = turn.Process;
            if (process == null) return;
            try
            {
                // Only a process still running is ended; HasExited can throw, and that is ignored.
                if (!process.HasExited) MelsaVel.Source.MCP.CodingAgentCLI.KillTree(process);
            }
            catch (Exception) { }
        }

        private void Notify(string streamId, bool finish, string content, bool error = false)
        {
            // With no subscriber the message is dropped.
            OnDataStreaming?.Invoke(streamId, finish, content, error);
        }

        private async Task<Tuple<int, string>> RunAsync(string executable, string[] arguments, int timeoutMs)
        {
            var start = StartInfo(executable, arguments);
            // Status commands run in the home directory rather than the temp folder.
            start.WorkingDirectory = MelsaVel.Source.MCP.CodingAgents.HomeDirectory();
            try
            {
                using var process = new Process { StartInfo = start };
                var output = new StringBuilder();
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) { output.AppendLine(e.Data); } };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) { output.AppendLine(e.Data); } };
                // Start failure, timeout and exceptions all give -1 and "", so callers cannot tell
                // them apart.
                if (!process.Start()) return Tuple.Create(-1, "");
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // stdin is closed so a command waiting for input sees its end.
                process.StandardInput.Close();
                using var timeout = new CancellationTokenSource(timeoutMs);
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    // A timed-out command is ended so it does not keep running after the status
                    // check.
                    MelsaVel.Source.MCP.CodingAgentCLI.KillTree(process);
                    return Tuple.Create(-1, "");
                }
                // Locked in case a reader thread is still appending output.
                lock (output) { return Tuple.Create(process.ExitCode, output.ToString()); }
            }
            catch (Exception)
            {
                return Tuple.Create(-1, "");
            }
        }

        private static string TomlString(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the added escapes are not
            // doubled again. Example: a\b"c gives "a\\b\"c".
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string FirstLine(string text)
        {
            // The first non-empty line, trimmed; null or blank text gives "".
            return (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
        }

        private static string StringValue(JsonElement element, string name)
        {
            // Null when the element is not an object, lacks the property, or holds a non-string
            // value there.
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
