/*
 * Registers or unregisters a named MCP server with a coding agent, either by editing the agent's
 * settings file or by running the agent's own CLI. Add and Remove take a static lock without
 * waiting, so only one configuration runs at a time and a concurrent call gets a busy result. For
 * the CLI route, Run builds a search path, finds the agent executable and launches it hidden with
 * a rebuilt environment. Background threads drain stdout and stderr into one bounded tail buffer,
 * and a timeout kills the whole process tree. A nonzero exit turns the decoded tail of the output
 * into the failure message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
#nullable enable

using static MelsaVel.Source.MCP.CodingAgents;
using static MelsaVel.Localizer;

namespace MelsaVel.Source.MCP {
	public static class CodingAgentCLI {
		/// <summary>
		/// Message is the caller's done text on success, otherwise a user-facing explanation of
		/// what went wrong.
		/// </summary>
		public sealed class Result {
			public Result(bool succeeded, string message) { Succeeded = succeeded; Message = message; }
			public bool Succeeded { get; }
			public string Message { get; }
		}

		/// <summary>
		/// Add and Remove share this lock through Monitor.TryEnter, so a second caller gets Busy at
		/// once instead of blocking.
		/// </summary>
		private static readonly object Gate = new object();
		/// <summary>
		/// OutputTailLimit caps the captured output at 16 KiB, ReadChunkSize is bytes per read, and
		/// DetailLimit counts text elements, not chars, kept in an error message.
		/// </summary>
		private const int OutputTailLimit = 16 * 1024, ReadChunkSize = 4096, DetailLimit = 800;
		/// <summary>
		/// The drain budget is one second in total across both reader threads after the process
		/// exits, not one second each.
		/// </summary>
		private const int OutputDrainMilliseconds = 1000, KillWaitMilliseconds = 10 * 1000;
		private const string DefaultPathExt = ".COM;.EXE;.BAT;.CMD";
		/// <summary>
		/// PATHEXT entries outside these four are dropped, so only these kinds of file are ever
		/// tried as the agent executable.
		/// </summary>
		private static readonly string[] RunnableExtensions = { ".com", ".exe", ".bat", ".cmd" };
		/// <summary>
		/// No BOM, and throwOnInvalid is true, so Detail can detect output that is not UTF-8 and
		/// fall back to another code page.
		/// </summary>
		private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

		// The agents are launched from MelsaVel itself, whose inherited PATH may not include version managers or the global npm prefix those CLIs are installed under. The inherited PATH comes first, then per-user install folders, then version-managed toolchains with the newest version first.
		public static IReadOnlyList<string> SearchPath(string home, IReadOnlyDictionary<string, string> environment) {
			var output = new List<string>();
			var path = EnvironmentValue(environment, "PATH") ?? "";
			// Entries are split on ';', empty ones dropped and surrounding quotes removed;
			// relative entries survive here but are filtered out at the end.
			output.AddRange(path.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Unquote));
			// When the folder cannot be resolved, KnownFolder returns null; Combine then yields
			// null and AddPath skips that entry.
			var appData = KnownFolder(environment, "APPDATA", () => Combine(home, "AppData", "Roaming"));
			var localAppData = KnownFolder(environment, "LOCALAPPDATA", () => Combine(home, "AppData", "Local"));
			var programFiles = KnownFolder(environment, "ProgramFiles", () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
			AddPath(output, Combine(home, ".local", "bin"));
			AddPath(output, Combine(home, "bin"));
			AddPath(output, Combine(home, ".claude", "local"));
			AddPath(output, Combine(home, ".grok", "bin"));
			AddPath(output, Combine(home, ".cargo", "bin"));
			AddPath(output, Combine(appData, "npm"));
			AddPath(output, Combine(home, ".npm-global"));
			AddPath(output, Combine(home, ".volta", "bin"));
			AddPath(output, Combine(localAppData, "Volta", "bin"));
			AddPath(output, Combine(home, ".bun", "bin"));
			AddPath(output, Combine(home, "scoop", "shims"));
			AddPath(output, Combine(localAppData, "pnpm"));
			AddPath(output, Combine(localAppData, "mise", "shims"));
			AddPath(output, Combine(programFiles, "nodejs"));
			AddPath(output, EnvironmentValue(environment, "NVM_SYMLINK"));
			// nvm keeps node directly in each version folder, while fnm keeps it under an
			// "installation" subfolder of each version.
			var version_folders = new[] { (Folder: Combine(appData, "nvm"), Suffix: (string?) null), (Folder: Combine(appData, "fnm", "node-versions"), Suffix: (string?) "installation") };
			foreach (var entry in version_folders) {
				if (entry.Folder is null)
					continue;
				var versions = Subfolders(entry.Folder);
				// The arguments are swapped to sort in descending order, so v20.11.0 comes before
				// v18.19.1, which comes before v9.0.0.
				versions.Sort((left, right) => NumericCompare(Path.GetFileName(right), Path.GetFileName(left)));
				foreach (var version in versions)
					AddPath(output, entry.Suffix is null ? version : Combine(version, entry.Suffix));
			}
			// The first occurrence of a directory wins, compared case-insensitively, so earlier
			// PATH entries keep priority; entries that are not fully qualified are dropped so
			// nothing resolves against the working directory.
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var distinct = new List<string>();
			foreach (var directory in output) {
				if (IsFullyQualified(directory) && seen.Add(directory))
					distinct.Add(directory);
			}
			return distinct;
		}

		/// <summary>
		/// Directories are tried in order, and within each directory every allowed extension is
		/// tried; the first existing file wins. The extra Codex locations are appended last, so a
		/// hit on the search path takes precedence over them.
		/// </summary>
		public static string? Executable(CodingAgent agent, IReadOnlyList<string> directories, string home) {
			var executable = agent.RawValue();
			var extensions = ExecutableExtensions();
			var candidates = new List<string>();
			foreach (var directory in directories)
				foreach (var extension in extensions) {
					var candidate = Combine(directory, executable + extension);
					if (candidate is not null)
						candidates.Add(candidate);
				}
			if (agent == CodingAgent.Codex)
				AddCodexCandidates(candidates);
			return candidates.FirstOrDefault(IsExecutableFile);
		}

		/// <summary>
		/// A settings file is preferred; otherwise any existing entry is removed through the CLI
		/// before registering, and a failed removal is returned without attempting registration.
		/// The timeout is in seconds per CLI call, so Add can wait up to two timeouts.
		/// </summary>
		public static Result Add(CodingAgent agent, CodingAgentConfiguration configuration, string serverName, string done, string? home = null, IReadOnlyDictionary<string, string>? environment = null, double timeout = 15.0) {
			if (!Monitor.TryEnter(Gate))
				return Busy;
			try {
				var destination = home ?? HomeDirectory();
				var environment_to_use = environment ?? CurrentEnvironment();
				var file = agent.SettingsFile(destination, environment_to_use);
				if (file is not null)
					return Change(file, serverName, configuration, done);
				if (agent.Entry(serverName, null, destination, environment_to_use) != CodingAgentEntry.Missing) {
					var removed = Run(agent, agent.RemovalArguments(serverName), destination, environment_to_use, timeout, done, "could not remove the earlier MelsaVel");
					if (!removed.Succeeded)
						return removed;
				}
				return Run(agent, configuration.RegistrationArguments(agent, serverName), destination, environment_to_use, timeout, done, "could not add MelsaVel");
			} finally {
				Monitor.Exit(Gate);
			}
		}

		/// <summary>
		/// Passing a null configuration to Change deletes the entry from the settings file.
		/// </summary>
		public static Result Remove(CodingAgent agent, string serverName, string done, string? home = null, IReadOnlyDictionary<string, string>? environment = null, double timeout = 15.0) {
			if (!Monitor.TryEnter(Gate))
				return Busy;
			try {
				var destination = home ?? HomeDirectory();
				var environment_to_use = environment ?? CurrentEnvironment();
				var file = agent.SettingsFile(destination, environment_to_use);
				if (file is not null)
					return Change(file, serverName, null, done);
				return Run(agent, agent.RemovalArguments(serverName), destination, environment_to_use, timeout, done, "could not remove MelsaVel");
			} finally {
				Monitor.Exit(Gate);
			}
		}

		/// <summary>
		/// Any exception from Set becomes a failed Result that carries the exception's message.
		/// </summary>
		private static Result Change(AgentSettingsFile file, string serverName, CodingAgentConfiguration? configuration, string done) {
			try {
				file.Set(serverName, configuration);
				return new Result(true, done);
			} catch (Exception error) {
				return new Result(false, error.Message);
			}
		}

		private static Result Busy => new Result(false, Text("MCP_Agent_busy", "Another coding agent is being configured. Try again in a moment."));

		/// <summary>
		/// The caller must hold Gate; Run resolves the executable, starts it, waits with the
		/// timeout and maps the exit code and the captured output to a Result.
		/// </summary>
		private static Result Run(CodingAgent agent, string[] arguments, string home, IReadOnlyDictionary<string, string> environment, double timeout, string done, string failed) {
			var directories = SearchPath(home, environment);
			var executable = Executable(agent, directories, home);
			if (executable is null)
				return new Result(false, agent == CodingAgent.Claude ? Text("MCP_Claude_not_found", "Claude Code could not be found. Install it or the Claude app, then try again.") : Format("MCP_Agent_not_found", "{0} could not be found. Install it, then try again.", agent.Title()));
			// For .cmd and .bat files this returns a command-interpreter wrapper plus extra
			// variables that must be merged into the child's environment.
			var start = CreateStartInfo(executable, arguments, environment, out var commandEnvironment);
			start.WorkingDirectory = home;
			start.UseShellExecute = false;
			start.CreateNoWindow = true;
			start.WindowStyle = ProcessWindowStyle.Hidden;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			// The child never inherits this process's environment; it sees exactly the supplied
			// dictionary, with PATH and the wrapper variables overridden after it.
			start.EnvironmentVariables.Clear();
			foreach (var variable in environment)
				start.EnvironmentVariables[variable.Key] = variable.Value;
			var executableDirectory = Path.GetDirectoryName(executable) ?? "";
			// The executable's own folder goes first, so programs the agent starts resolve from
			// the same folder that located it.
			start.EnvironmentVariables["PATH"] = string.Join(";", new[] { executableDirectory }.Concat(directories));
			// These are applied last so that the wrapper's variables cannot be overwritten by the
			// supplied environment.
			if (commandEnvironment is not null)
				foreach (var variable in commandEnvironment)
					start.EnvironmentVariables[variable.Key] = variable.Value;
			using var process = new Process { StartInfo = start };
			try {
				if (!process.Start())
					return new Result(false, Format("MCP_Agent_could_not_start", "Could not start {0}: {1}", agent.Title(), "the process did not start."));
			} catch (Exception error) {
				return new Result(false, Format("MCP_Agent_could_not_start", "Could not start {0}: {1}", agent.Title(), error.Message));
			}
			try {
				// Standard input is closed at once, so a CLI that prompts reads end of input
				// instead of waiting until the timeout.
				try { process.StandardInput.Close(); } catch (Exception) { }
				var tail = new OutputTail(OutputTailLimit);
				Thread[] readers;
				// Both streams feed one tail, so output is interleaved in arrival order; reading
				// on threads keeps full pipes from stalling the child.
				try { readers = new[] { StartReader(process.StandardOutput.BaseStream, tail), StartReader(process.StandardError.BaseStream, tail) }; }
				catch (Exception) {
					KillTree(process);
					return new Result(false, Text("MCP_Agent_output_stream_failed", "Could not prepare the agent's output stream. Try again."));
				}
				// A timeout that is zero, negative or NaN becomes 0 ms, so this reports a timeout
				// unless the process has already exited.
				if (!process.WaitForExit(TimeoutMilliseconds(timeout))) {
					KillTree(process);
					try { process.WaitForExit(KillWaitMilliseconds); } catch (Exception) { }
					return new Result(false, Format("MCP_Agent_timeout", "{0} did not finish within {1} seconds. Try again after checking that it opens normally.", agent.Title(), WholeSeconds(timeout)));
				}
				// For example, if the first reader takes 700 ms to finish, the second gets 300 ms;
				// a reader that is still running is abandoned as a background thread.
				var drain = Stopwatch.StartNew();
				foreach (var reader in readers) {
					var remaining = OutputDrainMilliseconds - (int) drain.ElapsedMilliseconds;
					reader.Join(Math.Max(0, remaining));
				}
				var code = process.ExitCode;
				// With no output, exit code 1 gives the title followed by "could not add MelsaVel
				// (exit 1)."; otherwise the last 800 text elements of the output are used.
				if (code != 0) {
					var detail = Detail(tail.Snapshot());
					var exitCode = code.ToString(CultureInfo.InvariantCulture);
					return new Result(false, detail.Length == 0 ? agent.Title() + " " + failed + " (exit " + exitCode + ")." : agent.Title() + " " + failed + ": " + Suffix(detail, DetailLimit));
				}
				return new Result(true, done);
			} finally {
				// Disposing the pipes makes any abandoned reader fail its Read, which it catches
				// before ending.
				ClosePipes(process);
			}
		}

		private static void ClosePipes(Process process) {
			try { process.StandardOutput.Dispose(); } catch (Exception) { }
			try { process.StandardError.Dispose(); } catch (Exception) { }
		}

		/// <summary>
		/// For batch files, the path and the arguments go into two uniquely named environment
		/// variables that the cmd command line expands as %NAME%. /d skips AutoRun, /v:off turns
		/// off delayed expansion, and /s with /c strips the outer quotes. Each argument is quoted,
		/// then caret-escaped twice, so &amp; becomes ^^^&amp;.
		/// </summary>
		internal static ProcessStartInfo CreateStartInfo(string executable, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string> environment, out Dictionary<string, string>? commandEnvironment) {
			commandEnvironment = null;
			var lower = (Path.GetExtension(executable) ?? "").ToLowerInvariant();
			if (lower == ".cmd" || lower == ".bat") {
				var comspec = EnvironmentValue(environment, "ComSpec");
				// ComSpec from the supplied environment is used only if it is absolute and exists;
				// otherwise cmd.exe in the system directory is used.
				if (comspec is null || !IsFullyQualified(comspec) || !File.Exists(comspec))
					comspec = Path.Combine(Environment.SystemDirectory, "cmd.exe");
				string binding;
				// A new GUID name is drawn while either derived name matches an existing variable
				// case-insensitively, so no caller variable is shadowed.
				do {
					binding = "__MELSAVEL_MCP_CMD_" + Guid.NewGuid().ToString("N");
				} while (environment.Keys.Any(key => string.Equals(key, binding + "_EXE", StringComparison.OrdinalIgnoreCase) ||
				                                       string.Equals(key, binding + "_ARGS", StringComparison.OrdinalIgnoreCase)));
				commandEnvironment = new Dictionary<string, string> {
					[binding + "_EXE"] = executable,
					[binding + "_ARGS"] = string.Join(" ", arguments.Select(argument => EscapeCmdMeta(EscapeCmdMeta(QuoteArgument(argument)))))
				};
				return new ProcessStartInfo {
					FileName = comspec,
					Arguments = "/d /v:off /s /c \"\"%" + binding + "_EXE%\" %" + binding + "_ARGS%\""
				};
			}
			// Other executables get each argument quoted by QuoteArgument and joined with spaces.
			return new ProcessStartInfo { FileName = executable, Arguments = string.Join(" ", arguments.Select(QuoteArgument)) };
		}

		/// <summary>
		/// Every character in the set, including the space and the double quote, gets a caret in
		/// front of it; for example, "a b" becomes "a^ b".
		/// </summary>
		private static string EscapeCmdMeta(string value) {
			var output = new StringBuilder(value.Length);
			foreach (var character in value) {
				if ("()[]%!^\"`<>&|;, *?".IndexOf(character) >= 0)
					output.Append('^');
				output.Append(character);
			}
			return output.ToString();
		}

		/// <summary>
		/// The result is always wrapped in quotes, so an empty argument becomes "". Backslashes are
		/// doubled only before a quote or the closing quote: C:\dir\ becomes "C:\dir\\", and a\"b
		/// becomes "a\\\"b".
		/// </summary>
		private static string QuoteArgument(string argument) {
			var output = new StringBuilder(argument.Length + 2);
			output.Append('"');
			var backslashes = 0;
			foreach (var character in argument) {
				if (character == '\\')
					backslashes += 1;
				else {
					if (character == '"') {
						output.Append('\\', backslashes * 2 + 1);
						output.Append('"');
					} else {
						output.Append('\\', backslashes);
						output.Append(character);
					}
					backslashes = 0;
				}
			}
			output.Append('\\', backslashes * 2);
			output.Append('"');
			return output.ToString();
		}

		/// <summary>
		/// A fixed-capacity buffer that keeps only the newest bytes; the lock is needed because
		/// both reader threads append to it.
		/// </summary>
		private sealed class OutputTail {
			private readonly byte[] bytes;
			private int count;
			private readonly object gate = new object();
			public OutputTail(int limit) { bytes = new byte[limit]; }
			public void Append(byte[] chunk, int length) {
				lock (gate) {
					var limit = bytes.Length;
					// A chunk at least as large as the buffer replaces the whole buffer with the
					// chunk's last bytes.
					if (length >= limit) {
						Buffer.BlockCopy(chunk, length - limit, bytes, 0, limit);
						count = limit;
						return;
					}
					// With a limit of 16384, a count of 15000 and a length of 4096, 2712 of the
					// oldest bytes are dropped, 12288 remain, and the append brings the count back
					// to 16384.
					var drop = count + length - limit;
					if (drop > 0) {
						Buffer.BlockCopy(bytes, drop, bytes, 0, count - drop);
						count -= drop;
					}
					Buffer.BlockCopy(chunk, 0, bytes, count, length);
					count += length;
				}
			}
			/// <summary>
			/// The copy lets the caller decode the bytes without holding the lock while readers may
			/// still be appending.
			/// </summary>
			public byte[] Snapshot() {
				lock (gate) {
					var output = new byte[count];
					Buffer.BlockCopy(bytes, 0, output, 0, count);
					return output;
				}
			}
		}

		/// <summary>
		/// Raw bytes are read, not text, so decoding happens only once, over the final tail, in
		/// Detail. The loop ends at end of stream, and the stream is disposed in any case.
		/// </summary>
		private static Thread StartReader(Stream stream, OutputTail tail) {
			var thread = new Thread(() => {
				var buffer = new byte[ReadChunkSize];
				try {
					while (true) {
						var read = stream.Read(buffer, 0, buffer.Length);
						if (read <= 0)
							break;
						tail.Append(buffer, read);
					}
				} catch (IOException) {
					// The stream was closed after the timeout kill.
				} catch (ObjectDisposedException) {
					// As above.
				} catch (Exception error) {
					// Any other failure is reported through a notice, and a failure to report it
					// is ignored.
					try { MelsaVel.Notice("Coding agent output read failed: " + error.Message); } catch (Exception) { }
				} finally {
					try { stream.Dispose(); } catch (Exception) { }
				}
			}) { IsBackground = true, Name = "MelsaVel coding agent output" };
			thread.Start();
			return thread;
		}

		/// <summary>
		/// taskkill /T /F ends the process and all its descendants and is given up to 3 seconds;
		/// Process.Kill then covers the root process only if it is still running.
		/// </summary>
		internal static void KillTree(Process process) {
			try {
				using var kill = Process.Start(new ProcessStartInfo {
					FileName = Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
					Arguments = "/PID " + process.Id.ToString(CultureInfo.InvariantCulture) + " /T /F",
					UseShellExecute = false,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden
				});
				kill?.WaitForExit(3000);
			} catch (Exception) {
				// The process may already be gone or taskkill may be unavailable; Kill() below is the fallback.
			}
			try {
				if (!process.HasExited)
					process.Kill();
			} catch (Exception) {
				// Already exited.
			}
		}

		// Keep the UTF-8 tail intact even when it starts inside the middle of one code point.
		private static string Detail(byte[] captured) {
			var start = 0;
			// Leading continuation bytes of the form 10xxxxxx left by the tail cut are skipped;
			// for example, a tail starting 0xA9 0x20 loses its first byte.
			while (start < captured.Length && (captured[start] & 0b1100_0000) == 0b1000_0000)
				start += 1;
			string text;
			try { text = StrictUtf8.GetString(captured, start, captured.Length - start); }
			catch (ArgumentException) {
				// The process writes its own CLI diagnostics. On Windows those are commonly in the console code page.
				try {
					// If this decoding also fails, the text is empty and Run falls back to the
					// message with the exit code.
					var code_page = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
					text = Encoding.GetEncoding(code_page).GetString(captured, start, captured.Length - start);
				} catch (Exception) {
					text = "";
				}
			}
			return text.Trim();
		}

		/// <summary>
		/// Counting text elements keeps surrogate pairs and combining sequences whole; with 1000
		/// elements and a count of 800, the result starts at element 200.
		/// </summary>
		private static string Suffix(string text, int count) {
			var elements = StringInfo.ParseCombiningCharacters(text);
			return elements.Length <= count ? text : text.Substring(elements[elements.Length - count]);
		}

		/// <summary>
		/// For example, 15.0 gives 15000, NaN or a value of zero or less gives 0, and a very large
		/// value or infinity is capped at int.MaxValue.
		/// </summary>
		private static int TimeoutMilliseconds(double timeout) {
			if (double.IsNaN(timeout) || timeout <= 0)
				return 0;
			var milliseconds = timeout * 1000;
			return milliseconds >= int.MaxValue ? int.MaxValue : (int) milliseconds;
		}

		/// <summary>
		/// The timeout is truncated, so 15.9 is shown as "15"; NaN and infinities are printed as
		/// they are.
		/// </summary>
		private static string WholeSeconds(double timeout) {
			return double.IsNaN(timeout) || double.IsInfinity(timeout) ? timeout.ToString(CultureInfo.InvariantCulture) : Math.Truncate(timeout).ToString("0", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// This reads this process's PATHEXT, not the supplied environment. Entries are trimmed,
		/// deduplicated and limited to the four runnable kinds; if none remain, the default list is
		/// used in its own order.
		/// </summary>
		private static List<string> ExecutableExtensions() {
			var configured = Environment.GetEnvironmentVariable("PATHEXT");
			var values = (string.IsNullOrWhiteSpace(configured) ? DefaultPathExt : configured!).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(extension => extension.Trim()).Where(extension => RunnableExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			return values.Count == 0 ? DefaultPathExt.Split(new[] { ';' }).ToList() : values;
		}

		/// <summary>
		/// Only existence is checked, and any exception counts as not found.
		/// </summary>
		private static bool IsExecutableFile(string path) {
			try { return File.Exists(path); }
			catch (Exception) { return false; }
		}

		/// <summary>
		/// These locations come from this process's special folders, not from the home argument. An
		/// unavailable folder comes back empty, which makes Combine return null, and Add skips it.
		/// </summary>
		private static void AddCodexCandidates(List<string> candidates) {
			void Add(string? candidate) {
				if (candidate is not null)
					candidates.Add(candidate);
			}
			var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			Add(Combine(roaming, "npm", "codex.cmd"));
			Add(Combine(roaming, "npm", "codex.exe"));
			Add(Combine(roaming, "OpenAI", "Codex", "bin", "codex.exe"));
			Add(Combine(roaming, "OpenAI", "Codex", "codex.exe"));
			foreach (var relative in new[] {
				new[] { "Programs", "OpenAI", "Codex", "bin", "codex.exe" },
				new[] { "Programs", "OpenAI", "Codex", "codex.exe" },
				new[] { "Programs", "OpenAI", "Codex", "resources", "codex.exe" },
				new[] { "Programs", "OpenAI", "Codex", "resources", "codex", "codex.exe" },
				new[] { "Programs", "OpenAI", "Codex", "resources", "app", "bin", "codex.exe" },
				new[] { "Programs", "Codex", "resources", "codex.exe" },
				new[] { "Programs", "Codex", "resources", "codex", "codex.exe" },
				new[] { "Programs", "Codex", "resources", "app", "bin", "codex.exe" },
				new[] { "Programs", "Codex", "bin", "codex.exe" },
				new[] { "Programs", "Codex", "codex.exe" },
				new[] { "Programs", "OpenAI Codex", "resources", "codex.exe" },
				new[] { "Programs", "OpenAI Codex", "resources", "codex", "codex.exe" },
				new[] { "Programs", "OpenAI Codex", "resources", "app", "bin", "codex.exe" },
				new[] { "Programs", "OpenAI Codex", "bin", "codex.exe" },
				new[] { "Programs", "OpenAI Codex", "codex.exe" }
			})
				Add(Combine(new[] { local }.Concat(relative).ToArray()));
			foreach (var root in new[] { programFiles, programFilesX86 })
				foreach (var relative in new[] {
					new[] { "OpenAI", "Codex", "bin", "codex.exe" },
					new[] { "OpenAI", "Codex", "codex.exe" },
					new[] { "OpenAI Codex", "bin", "codex.exe" },
					new[] { "OpenAI Codex", "codex.exe" },
					new[] { "Codex", "bin", "codex.exe" },
					new[] { "Codex", "codex.exe" }
				})
					Add(Combine(new[] { root }.Concat(relative).ToArray()));
			candidates.AddRange(global::MelsaVel.Source.Service.AIChat.Service.CodexCliService.StorePackageCandidates());
		}

		/// <summary>
		/// The environment value is used only when it is fully qualified; otherwise the fallback is
		/// used, and an empty result or an exception gives null.
		/// </summary>
		private static string? KnownFolder(IReadOnlyDictionary<string, string> environment, string name, Func<string?> fallback) {
			var value = EnvironmentValue(environment, name);
			if (value is not null && IsFullyQualified(value))
				return value;
			try {
				var folder = fallback();
				return string.IsNullOrEmpty(folder) ? null : folder;
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Returns null when there are no parts, the first part is empty, any part is null, or
		/// Path.Combine rejects the characters.
		/// </summary>
		private static string? Combine(params string?[] parts) {
			if (parts.Length == 0 || string.IsNullOrEmpty(parts[0]) || parts.Any(part => part is null))
				return null;
			try { return Path.Combine(parts!); }
			catch (ArgumentException) { return null; }
		}

		private static void AddPath(List<string> directories, string? directory) {
			if (!string.IsNullOrEmpty(directory))
				directories.Add(directory!);
		}

		/// <summary>
		/// Quotes are removed only when they are present at both ends of an entry of at least two
		/// characters.
		/// </summary>
		private static string Unquote(string entry) => entry.Length >= 2 && entry[0] == '"' && entry[entry.Length - 1] == '"' ? entry.Substring(1, entry.Length - 2) : entry;

		/// <summary>
		/// A missing or unreadable folder gives an empty list, so that version manager adds
		/// nothing.
		/// </summary>
		private static List<string> Subfolders(string folder) {
			try { return Directory.Exists(folder) ? Directory.GetDirectories(folder).ToList() : new List<string>(); }
			catch (Exception) { return new List<string>(); }
		}

		// Digit runs compare by value: strip leading zeros and compare by length first, falling back to ordinal comparison only for equal widths.
		private static int NumericCompare(string left, string right) {
			int a = 0, b = 0;
			while (a < left.Length && b < right.Length) {
				// The check for <= '9' excludes non-ASCII digits that char.IsDigit accepts. For
				// example, comparing "v9.1" with "v10.0" sees 9 against 10, digit lengths 1 and 2,
				// so the result is -1.
				if (char.IsDigit(left[a]) && char.IsDigit(right[b]) && left[a] <= '9' && right[b] <= '9') {
					var start_a = a;
					var start_b = b;
					while (a < left.Length && left[a] >= '0' && left[a] <= '9') a++;
					while (b < right.Length && right[b] >= '0' && right[b] <= '9') b++;
					var digits_a = left.Substring(start_a, a - start_a).TrimStart('0');
					var digits_b = right.Substring(start_b, b - start_b).TrimStart('0');
					if (digits_a.Length != digits_b.Length)
						return digits_a.Length < digits_b.Length ? -1 : 1;
					var comparison = string.CompareOrdinal(digits_a, digits_b);
					if (comparison != 0)
						return comparison < 0 ? -1 : 1;
				} else {
					if (left[a] != right[b])
						return left[a] < right[b] ? -1 : 1;
					a += 1;
					b += 1;
				}
			}
			// When every compared part is equal, the string that still has characters left sorts
			// after the other one.
			if (a < left.Length) return 1;
			if (b < right.Length) return -1;
			return 0;
		}

		/// <summary>
		/// The English text is used when the localized value is missing, equals the key, or the
		/// lookup throws.
		/// </summary>
		private static string Text(string key, string english) {
			try {
				var localized = key.Localized();
				return string.IsNullOrEmpty(localized) || localized == key ? english : localized;
			} catch (Exception) {
				return english;
			}
		}

		/// <summary>
		/// If the localized template has broken placeholders, the English template is formatted
		/// instead.
		/// </summary>
		private static string Format(string key, string english, params object[] arguments) {
			try { return string.Format(Text(key, english), arguments); }
			catch (FormatException) { return string.Format(english, arguments); }
		}
	}
}
