/*
 * Describes each supported coding agent: its identifier, its display name, the command-line
 * arguments that add or remove a server, and where its settings file lives. Settings paths are
 * resolved from a home directory and an environment snapshot of the kind HomeDirectory and
 * CurrentEnvironment produce. Entry reports whether a named server is recorded and whether its
 * command and arguments match the expected configuration. Agents with a settings file hand this
 * check to AgentSettingsFile. Claude, Codex and Grok have their own JSON or TOML file read here,
 * size-capped and strictly decoded, then flattened into plain dictionaries, lists and strings
 * before comparing. When the strict TOML parser rejects a file, a line scan for the server's table
 * heading decides whether the server is present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Everything the app needs to know how to reach a coding agent’s
    /// configuration files.
    /// </summary>
    public static class CodingAgents
    {
        /// <summary>
        /// All the supported agents, in the order they are presented.
        /// </summary>
        public static IReadOnlyList<CodingAgent> AllCases { get; } = new[]
        {
            CodingAgent.Claude, CodingAgent.Codex, CodingAgent.Grok, CodingAgent.Antigravity,
            CodingAgent.Cursor, CodingAgent.Vscode, CodingAgent.Cline, CodingAgent.Kilo,
            CodingAgent.Opencode, CodingAgent.Devin, CodingAgent.Kiro, CodingAgent.Copilot,
            CodingAgent.Droid, CodingAgent.Augment,
        };

        /// <summary>
        /// The agents offered first.
        /// </summary>
        public static IReadOnlyList<CodingAgent> Main { get; } = new[]
        {
            CodingAgent.Claude, CodingAgent.Codex, CodingAgent.Grok, CodingAgent.Antigravity,
        };

        /// <summary>
        /// The remaining agents, offered after the main ones.
        /// </summary>
        public static IReadOnlyList<CodingAgent> Others { get; } = new[]
        {
            CodingAgent.Cursor, CodingAgent.Vscode, CodingAgent.Cline, CodingAgent.Kilo,
            CodingAgent.Opencode, CodingAgent.Devin, CodingAgent.Kiro, CodingAgent.Copilot,
            CodingAgent.Droid, CodingAgent.Augment,
        };

        /// <summary>
        /// The current user’s home directory, or an empty string when it
        /// cannot be determined.
        /// </summary>
        public static string HomeDirectory()
        {
            // GetFolderPath yields an empty string when the folder cannot be resolved, so
            // USERPROFILE is tried next, and the empty string is the final fallback.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home))
                home = Environment.GetEnvironmentVariable("USERPROFILE") ?? "";
            return home;
        }

        /// <summary>
        /// A snapshot of this process’s environment variables, looked up
        /// without regard to case.
        /// </summary>
        public static IReadOnlyDictionary<string, string> CurrentEnvironment()
        {
            // The case-insensitive comparer lets a lookup such as "appdata" find "APPDATA" in this
            // snapshot.
            Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Non-string keys and empty names are skipped, and null values become "". If
                // enumeration throws, the variables copied so far are still returned.
                foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                {
                    if (entry.Key is string name && name.Length > 0)
                        variables[name] = entry.Value as string ?? "";
                }
            }
            catch (Exception)
            {
            }
            return variables;
        }

        /// <summary>
        /// The agent’s lowercase identifier.
        /// </summary>
        public static string RawValue(this CodingAgent agent) => agent switch
        {
            CodingAgent.Claude => "claude",
            CodingAgent.Codex => "codex",
            CodingAgent.Grok => "grok",
            CodingAgent.Antigravity => "antigravity",
            CodingAgent.Cursor => "cursor",
            CodingAgent.Vscode => "vscode",
            CodingAgent.Cline => "cline",
            CodingAgent.Kilo => "kilo",
            CodingAgent.Opencode => "opencode",
            CodingAgent.Devin => "devin",
            CodingAgent.Kiro => "kiro",
            CodingAgent.Copilot => "copilot",
            CodingAgent.Droid => "droid",
            CodingAgent.Augment => "augment",
            _ => agent.ToString().ToLowerInvariant(),
        };

        /// <summary>
        /// The agent’s name as shown to people.
        /// </summary>
        public static string Title(this CodingAgent agent) => agent switch
        {
            CodingAgent.Claude => "Claude Code",
            CodingAgent.Codex => "Codex",
            CodingAgent.Grok => "Grok Build",
            CodingAgent.Antigravity => "Antigravity",
            CodingAgent.Cursor => "Cursor",
            CodingAgent.Vscode => "VS Code (GitHub Copilot)",
            CodingAgent.Cline => "Cline",
            CodingAgent.Kilo => "Kilo Code",
            CodingAgent.Opencode => "OpenCode",
            CodingAgent.Devin => "Devin Desktop",
            CodingAgent.Kiro => "Kiro",
            CodingAgent.Copilot => "GitHub Copilot CLI",
            CodingAgent.Droid => "Factory Droid",
            CodingAgent.Augment => "Augment Code",
            _ => agent.ToString(),
        };

        /// <summary>
        /// The command-line arguments that remove a server from the agent’s
        /// own configuration.
        /// </summary>
        public static string[] RemovalArguments(this CodingAgent agent, string serverName) => agent switch
        {
            CodingAgent.Claude =>
                new[] { "mcp", "remove", "--scope", "user", serverName },
            CodingAgent.Codex or CodingAgent.Grok => new[] { "mcp", "remove", serverName },
            _ => new string[0],
        };

        /// <summary>
        /// Where an agent keeps its settings: <paramref name="home"/> is the
        /// user’s home directory and <paramref name="environment"/> the
        /// variables an agent launched from this process would receive. Null
        /// when the agent records its servers through its own command, where
        /// the file is somewhere the agent itself resolves.
        /// </summary>
        public static AgentSettingsFile SettingsFile(this CodingAgent agent, string home, IReadOnlyDictionary<string, string> environment)
        {
            // Builds a settings path relative to home. The defaults give the common "mcpServers"
            // object layout in plain style.
            AgentSettingsFile JsonObject(string path, string key = "mcpServers", AgentSettingsFile.Style style = AgentSettingsFile.Style.Plain)
                => new AgentSettingsFile(Path.Combine(home, path), key, style);
            // XDG_CONFIG_HOME is used only when it is fully qualified. A relative value such as
            // "cfg" falls back to home\.config.
            string? xdgConfig = EnvironmentValue(environment, "XDG_CONFIG_HOME");
            string xdg = xdgConfig != null && IsFullyQualified(xdgConfig)
                ? xdgConfig
                : Path.Combine(home, ".config");
            // Prefers name.json. The .jsonc path is chosen only when name.json is absent and
            // name.jsonc exists, so when neither exists the .json path is returned.
            AgentSettingsFile Opencode(string name)
            {
                string directory = Path.Combine(xdg, name);
                string json = Path.Combine(directory, name + ".json");
                string jsonc = Path.Combine(directory, name + ".jsonc");
                string file = !PathExists(json) && PathExists(jsonc) ? jsonc : json;
                return new AgentSettingsFile(file, "mcp", AgentSettingsFile.Style.CommandArray);
            }

            switch (agent)
            {
                // Null marks agents whose servers are registered through their own command. Entry
                // depends on this null to read the files those commands write instead.
                case CodingAgent.Claude:
                case CodingAgent.Codex:
                case CodingAgent.Grok:
                    return null!;
                case CodingAgent.Antigravity:
                    return JsonObject(Path.Combine(".gemini", "config", "mcp_config.json"));
                case CodingAgent.Cursor:
                    return JsonObject(Path.Combine(".cursor", "mcp.json"));
                case CodingAgent.Vscode:
                    // A missing or non-fully-qualified APPDATA falls back to home\AppData\Roaming.
                    string? appData = EnvironmentValue(environment, "APPDATA");
                    string appDataPath = appData != null && IsFullyQualified(appData)
                        ? appData
                        : Path.Combine(home, "AppData", "Roaming");
                    return new AgentSettingsFile(
                        Path.Combine(appDataPath, "Code", "User", "mcp.json"),
                        "servers", AgentSettingsFile.Style.Stdio);
                case CodingAgent.Cline:
                    return JsonObject(Path.Combine(".cline", "data", "settings", "cline_mcp_settings.json"));
                case CodingAgent.Kilo:
                    return Opencode("kilo");
                case CodingAgent.Opencode:
                    return Opencode("opencode");
                case CodingAgent.Devin:
                    return JsonObject(Path.Combine(".config", "devin", "mcp_config.json"));
                case CodingAgent.Kiro:
                    return JsonObject(Path.Combine(".kiro", "settings", "mcp.json"));
                case CodingAgent.Copilot:
                    // A fully qualified COPILOT_HOME wins. Otherwise, any XDG_CONFIG_HOME that is
                    // set, even a relative one, selects xdg\copilot. Because xdg has already
                    // fallen back, a relative XDG_CONFIG_HOME gives home\.config\copilot, while an
                    // unset one gives home\.copilot.
                    string? copilotHome = EnvironmentValue(environment, "COPILOT_HOME");
                    return new AgentSettingsFile(
                        Path.Combine(
                            copilotHome != null && IsFullyQualified(copilotHome)
                                ? copilotHome
                                : xdgConfig != null ? Path.Combine(xdg, "copilot") : Path.Combine(home, ".copilot"),
                            "mcp-config.json"),
                        "mcpServers", AgentSettingsFile.Style.Local);
                case CodingAgent.Droid:
                    return JsonObject(Path.Combine(".factory", "mcp.json"), style: AgentSettingsFile.Style.Stdio);
                case CodingAgent.Augment:
                    return JsonObject(Path.Combine(".augment", "settings.json"), style: AgentSettingsFile.Style.Stdio);
                // Any enum value not listed above has no settings file. Entry then reaches its own
                // default and reports Missing.
                default:
                    return null!;
            }
        }

        /// <summary>
        /// What the agent’s settings record for a server, compared with the
        /// configuration the app would record now. Agents that manage their
        /// servers through their own command are read from the file that
        /// command writes.
        /// </summary>
        public static CodingAgentEntry Entry(this CodingAgent agent, string serverName, CodingAgentConfiguration expected, string home, IReadOnlyDictionary<string, string> environment)
        {
            // When a settings file is known, its own Entry decides the result and nothing below
            // runs.
            AgentSettingsFile settingsFile = agent.SettingsFile(home, environment);
            if (settingsFile != null)
                return settingsFile.Entry(serverName, expected);

            string file;
            // Path.Combine throws ArgumentException on characters it rejects in home or
            // CODEX_HOME. That is reported as Missing rather than propagated. Unlike the other
            // variables, CODEX_HOME is used as given whenever it is present.
            try
            {
                switch (agent)
                {
                    case CodingAgent.Claude:
                        file = Path.Combine(home, ".claude.json");
                        break;
                    case CodingAgent.Codex:
                        file = Path.Combine(EnvironmentValue(environment, "CODEX_HOME") ?? Path.Combine(home, ".codex"), "config.toml");
                        break;
                    case CodingAgent.Grok:
                        file = Path.Combine(home, ".grok", "config.toml");
                        break;
                    default:
                        return CodingAgentEntry.Missing;
                }
            }
            catch (ArgumentException)
            {
                return CodingAgentEntry.Missing;
            }

            // A missing file, a directory, an unreadable file or one over the size cap all yield
            // null here and are reported as Missing.
            byte[]? data = Settings(file);
            if (data == null)
                return CodingAgentEntry.Missing;

            IReadOnlyDictionary<string, object>? table;
            // The extension alone picks the format, compared ordinally: the two config.toml files
            // go to TOML and .claude.json goes to JSON.
            if (string.Equals(Path.GetExtension(file), ".toml", StringComparison.Ordinal))
            {
                // Bytes that are not valid UTF-8 make the server count as Missing, so no guess is
                // made about corrupt text.
                string? text = DecodeUtf8(data);
                if (text == null)
                    return CodingAgentEntry.Missing;

                // If the strict parser rejects the text, only presence can be judged. A found
                // heading reports Current, because there is no command or argument list to
                // compare.
                IReadOnlyDictionary<string, TOMLValue>? document = TOMLValue.Parse(text);
                if (document == null)
                {
                    return TomlHasTable(text, serverName)
                        ? CodingAgentEntry.Current
                        : CodingAgentEntry.Missing;
                }
                // Requires a mcp_servers table holding the server name. Plain is null when that
                // entry is not a table, for example a bare string, so the result is Missing.
                table = document.TryGetValue("mcp_servers", out TOMLValue servers)
                    && servers.Table != null
                    && servers.Table.TryGetValue(serverName, out TOMLValue server)
                    ? server.Plain
                    : null;
            }
            else
            {
                // JSON files are looked up under the top-level "mcpServers" object.
                table = JsonServer(data, serverName);
            }
            if (table == null)
                return CodingAgentEntry.Missing;
            // With no expected configuration, presence alone counts as Current.
            if (expected == null)
                return CodingAgentEntry.Current;

            bool matches;
            // The command must be a string equal to the expected one ordinally. PlainStrings turns
            // a missing args entry, a non-list, or a list with any non-string into an empty list.
            // For example, args ["-y", 3] compares as empty and matches only when expected.Args is
            // empty.
            if (table.TryGetValue("command", out object? rawCommand)
                && rawCommand is string actualCommand
                && string.Equals(actualCommand, expected.Command, StringComparison.Ordinal))
            {
                matches = PlainStrings(table.TryGetValue("args", out object? rawArgs) ? rawArgs : null)
                    .SequenceEqual(expected.Args, StringComparer.Ordinal);
            }
            else
            {
                matches = false;
            }

            // Outdated means the server is present but its command or arguments differ.
            return matches ? CodingAgentEntry.Current : CodingAgentEntry.Outdated;
        }

        /// <summary>
        /// A null snapshot yields null. The direct lookup serves case-insensitive dictionaries. If
        /// several keys differ only by case, the scan returns the first one in enumeration order.
        /// </summary>
        internal static string? EnvironmentValue(IReadOnlyDictionary<string, string> environment, string key)
        {
            if (environment == null)
                return null;
            if (environment.TryGetValue(key, out string? direct))
                return direct;

            // Environment names are case-insensitive on Windows, so a
            // snapshot that was not built with a case-insensitive comparer
            // is still searched ignoring case.
            foreach (KeyValuePair<string, string> entry in environment)
            {
                if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                    return entry.Value;
            }
            return null;
        }

        /// <summary>
        /// True only for drive-rooted paths such as "C:\x" or "C:/x", or paths opening with exactly
        /// two separators, such as "\\server". "C:foo", "\foo", "/home/u" and "\\\x" are all
        /// rejected, as is any path containing an invalid path character.
        /// </summary>
        internal static bool IsFullyQualified(string path) =>
            !string.IsNullOrEmpty(path) && path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0
                && ((path.Length >= 3 && IsAsciiLetter(path[0]) && path[1] == ':' && IsDirectorySeparator(path[2]))
                    || (path.Length >= 3 && IsDirectorySeparator(path[0]) && IsDirectorySeparator(path[1]) && !IsDirectorySeparator(path[2])));

        private static bool IsAsciiLetter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

        private static bool IsDirectorySeparator(char c) => c == '\\' || c == '/';

        /// <summary>
        /// Any exception during the check counts as the path not existing.
        /// </summary>
        private static bool PathExists(string path)
        {
            try
            {
                return System.IO.File.Exists(path) || Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The largest settings file read, so a pathological file cannot
        /// exhaust memory.
        /// </summary>
        private const long MaxSettingsFileSize = 64 * 1024 * 1024;

        /// <summary>
        /// GetAttributes throws for a missing file, which the catch turns into null. Sharing
        /// ReadWrite and Delete lets the agent keep writing or replacing the file while it is read.
        /// The length check comes before allocation, so the int cast cannot overflow: the value is
        /// at most 64 MiB.
        /// </summary>
        private static byte[]? Settings(string file)
        {
            try
            {
                if ((System.IO.File.GetAttributes(file) & FileAttributes.Directory) != 0)
                    return null;
                using (FileStream stream = new FileStream(file, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (stream.Length > MaxSettingsFileSize)
                        return null;
                    using (MemoryStream data = new MemoryStream((int)stream.Length))
                    {
                        stream.CopyTo(data);
                        return data.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes settings bytes as UTF-8, stripping a leading byte-order
        /// mark and failing rather than replacing bytes that are not valid
        /// text, so a corrupt file cannot change the reported state.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private static string? DecodeUtf8(byte[] data)
        {
            // Skips a UTF-8 byte-order mark (EF BB BF) so it does not appear as a leading
            // character in the decoded text.
            int offset = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
            try
            {
                // The throwing encoder raises DecoderFallbackException, a subclass of
                // ArgumentException, on invalid bytes. This is caught below and turned into null.
                return StrictUtf8.GetString(data, offset, data.Length - offset);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static IReadOnlyDictionary<string, object>? JsonServer(byte[] data, string serverName)
        {
            JsonValue root;
            try
            {
                // Any parse failure counts as the server being absent.
                root = JsonValue.Parse(data);
            }
            catch
            {
                return null;
            }
            // Either lookup may yield null. Anything other than a JSON object under the server
            // name is treated as absent.
            JsonValue? server = root["mcpServers"]?[serverName];
            if (server is not { Type: JsonValueType.Object })
                return null;

            return PlainJsonObject(server);
        }

        private static Dictionary<string, object> PlainJsonObject(JsonValue value)
        {
            // A value with no object members produces an empty dictionary.
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            IReadOnlyDictionary<string, JsonValue>? members = value.ObjectValue;
            if (members != null)
            {
                foreach (KeyValuePair<string, JsonValue> pair in members)
                    result[pair.Key] = PlainJson(pair.Value);
            }
            return result;
        }

        /// <summary>
        /// Produces the same shapes as TOMLValue.Plain: strings, List&lt;object&gt; and nested
        /// dictionaries. Entry and PlainStrings can therefore treat both formats alike.
        /// </summary>
        private static object PlainJson(JsonValue value)
        {
            switch (value.Type)
            {
                case JsonValueType.String: return value.StringValue ?? "";
                case JsonValueType.Array: return (value.ArrayValue ?? new JsonValue[0]).Select(PlainJson).ToList();
                case JsonValueType.Object: return PlainJsonObject(value);
                case JsonValueType.Int: return value.IntValue.GetValueOrDefault();
                case JsonValueType.Double: return value.DoubleValue.GetValueOrDefault();
                case JsonValueType.Bool: return value.BoolValue.GetValueOrDefault();
                // JSON null and any unlisted type map to one shared marker. A null command then
                // fails the string test instead of equalling "".
                default: return JsonNullMarker;
            }
        }

        private static readonly object JsonNullMarker = new object();

        /// <summary>
        /// All or nothing: one non-string element, or a value that is not a List&lt;object&gt;,
        /// yields an empty list.
        /// </summary>
        private static IReadOnlyList<string> PlainStrings(object? value)
        {
            if (value is List<object> array)
            {
                List<string> strings = new List<string>(array.Count);
                foreach (object item in array)
                {
                    if (!(item is string text))
                        return new string[0];
                    strings.Add(text);
                }
                return strings;
            }
            return new string[0];
        }

        /// <summary>
        /// Treats LF, VT, FF, CR, NEL and the Unicode line and paragraph separators as line breaks.
        /// </summary>
        private static bool IsNewlineCharacter(char character)
        {
            switch (character)
            {
                case '\n':
                case '\v':
                case '\f':
                case '\r':
                case '\u0085':
                case '\u2028':
                case '\u2029':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Empty pieces are never yielded, so "a\r\n\r\nb" gives just "a" and "b".
        /// </summary>
        private static IEnumerable<string> SplitLines(string text)
        {
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (IsNewlineCharacter(text[i]))
                {
                    if (i > start)
                        yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            if (start < text.Length)
                yield return text.Substring(start);
        }

        /// <summary>
        /// Trims only tabs and Unicode space separators. Newlines never reach here because
        /// SplitLines has already removed them.
        /// </summary>
        private static string TrimSpacesAndTabs(string text)
        {
            int start = 0;
            int end = text.Length;
            while (start < end && IsSpace(text[start]))
                start++;
            while (end > start && IsSpace(text[end - 1]))
                end--;
            return text.Substring(start, end - start);
        }

        private static bool IsSpace(char c) =>
            c == '\t' || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;

        /// <summary>
        /// Splits at the first separator that ends a non-empty piece and keeps the rest whole.
        /// Leading separators are dropped. Example: "mcp_servers.a.b" gives ["mcp_servers", "a.b"],
        /// and ".a.b" gives ["a", "b"].
        /// </summary>
        private static List<string> SplitOnce(string text, char separator)
        {
            List<string> parts = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == separator)
                {
                    bool emitted = i > start;
                    if (i > start)
                        parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                    if (emitted && parts.Count == 1)
                        break;
                }
            }
            if (start < text.Length)
                parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>
        /// Whether the settings file has a table heading for the server, with
        /// its key bare or quoted. This is the fallback for a settings file
        /// the strict parser rejects: the app still knows the server is
        /// there, without claiming to know its settings.
        /// </summary>
        public static bool TomlHasTable(string text, string serverName)
        {
            // The bare, double-quoted and single-quoted forms are matched literally and ordinally,
            // with no escape handling inside the quotes.
            HashSet<string> accepted = new HashSet<string>(StringComparer.Ordinal)
            {
                serverName, "\"" + serverName + "\"", "'" + serverName + "'",
            };
            foreach (string raw in SplitLines(text))
            {
                string line = TrimSpacesAndTabs(raw);
                // Only table headings are considered. Arrays of tables, written as [[...]], are
                // skipped.
                if (!line.StartsWith("[", StringComparison.Ordinal) || line.StartsWith("[[", StringComparison.Ordinal))
                    continue;
                // Anything from the first '#' onward is dropped before the closing bracket is
                // checked.
                int comment = line.IndexOf('#');
                if (comment >= 0)
                    line = TrimSpacesAndTabs(line.Substring(0, comment));
                if (!line.EndsWith("]", StringComparison.Ordinal))
                    continue;
                // The brackets are removed and each part is trimmed. Example: "[ mcp_servers .
                // \"srv\" ]" gives ["mcp_servers", "\"srv\""] and matches. "[mcp_servers.srv.env]"
                // gives ["mcp_servers", "srv.env"], which is not an accepted form, so sub-tables
                // do not count.
                List<string> parts = SplitOnce(line.Length >= 2 ? line.Substring(1, line.Length - 2) : "", '.')
                    .Select(TrimSpacesAndTabs).ToList();
                if (parts.Count == 2 && parts[0] == "mcp_servers" && accepted.Contains(parts[1]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The configuration, with the command, in the order the agent’s own
        /// command-line tool expects it.
        /// </summary>
        public static string[] RegistrationArguments(this CodingAgentConfiguration configuration, CodingAgent agent, string serverName) => agent switch
        {
            CodingAgent.Claude => new[] { "mcp", "add", "--scope", "user", "--transport", "stdio", serverName, "--", configuration.Command }
                .Concat(configuration.Args).ToArray(),
            CodingAgent.Codex or CodingAgent.Grok => new[] { "mcp", "add", serverName, "--", configuration.Command }
                .Concat(configuration.Args).ToArray(),
            _ => new string[0],
        };
    }
}
