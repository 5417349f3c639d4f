/*
 * Builds the POSIX shell scripts sent to a remote host for a database sync, and parses what they
 * print back. Probe discovers the host's system, a private temp folder, database tools and a
 * compressor, and ParseProbe turns that into a SyncHostProbe. Prepare then creates a transfer
 * folder holding the given files and the run, kill and upload scripts, and ParsePrepare checks the
 * folder it reports. RunCommand, CancelCommand and UploadCommand start those scripts; Download,
 * FinishUpload and ParseSize move the dump; CleanUp stops and removes folders. Every script prints
 * a random marker, and parsers read only what follows it; scripts inside the folder find it
 * through a shell variable d written on their first line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using static MelsaVel.Source.Service.Sync.SyncSwiftText;

namespace MelsaVel.Source.Service.Sync
{
    /// <summary>
    /// What we send to, and read back from, a host.
    /// </summary>
    internal static class SyncHostScripts
    {
        public const string ScriptCommand = "exec /bin/sh";
        /// <summary>
        /// File names inside each transfer folder. The Kill and CleanUp scripts spell the
        /// process-group file as a literal pgid, so GroupFileName must stay in step with them.
        /// </summary>
        public const string DumpFileName = "dump";
        public const string ListFileName = "restore.list";
        public const string RunFileName = "run.sh";
        public const string KillFileName = "kill.sh";
        public const string UploadFileName = "upload.sh";
        public const string PartFileName = "dump.part";
        public const string GroupFileName = "pgid";
        public const string ReadFailedFileName = "read.failed";
        public const string FolderPrefix = "melsavel-sync.";
        public const int StaleFolderDays = 1;
        /// <summary>
        /// POSIX single-quoting: each embedded quote closes the string, adds an escaped quote and
        /// reopens it, so it's becomes 'it'\''s' and the shell sees the text literally.
        /// </summary>
        public static string Quote(string value) { return "'" + value.Replace("'", "'\\''") + "'"; }

        public static string Word(string value, string placeholder)
        {
            // An empty value must still count as one argument, so it becomes an explicit empty
            // quoted word rather than nothing.
            if (string.IsNullOrEmpty(value)) return "''";
            var parts = value.Split(new[] { placeholder }, StringSplitOptions.None);
            var sb = new StringBuilder();
            // Empty pieces, from a placeholder at the start, at the end or twice in a row, add no
            // quotes, so a value equal to the placeholder yields just "$d".
            for (var i = 0; i < parts.Length; i++) { if (i > 0) sb.Append("\"$d\""); if (parts[i].Length > 0) sb.Append(Quote(parts[i])); }
            return sb.ToString();
        }

        /// <summary>
        /// A fresh 32-character hex marker per script, so the marker line is not expected to occur
        /// in anything the host prints before it.
        /// </summary>
        public static string MakeMarker() { return "TPSYNC-" + RandomHex(32); }

        /// <summary>
        /// A here-document delimiter that appears in none of the given texts.
        /// </summary>
        public static string MakeDelimiter(IEnumerable<string> avoiding)
        {
            // Materialised once because every candidate delimiter is checked against all texts
            // again.
            var avoid = avoiding.ToList();
            string delimiter;
            // A delimiter occurring inside any content would end that here-document early, so
            // candidates are drawn until none of the texts contains one.
            do { delimiter = "TPSYNC_EOF_" + RandomHex(16); }
            while (avoid.Any(item => item.IndexOf(delimiter, StringComparison.Ordinal) >= 0));
            return delimiter;
        }

        /// <summary>
        /// Draws count random bytes and keeps one hex digit per byte; 256 is a multiple of 16, so b
        /// % 16 gives each digit equal chance.
        /// </summary>
        private static string RandomHex(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create()) { random.GetBytes(bytes); }
            var sb = new StringBuilder(count);
            foreach (var b in bytes) sb.Append("0123456789abcdef"[b % 16]);
            return sb.ToString();
        }

        /// <summary>
        /// Both overloads decode through SyncSwiftText.Decode; the first covers the whole array.
        /// </summary>
        public static string Text(byte[] bytes) { return SyncSwiftText.Decode(bytes, 0, bytes.Length); }
        public static string Text(byte[] bytes, int offset, int count) { return SyncSwiftText.Decode(bytes, offset, count); }

        /// <summary>
        /// True only for absolute paths made of ASCII letters, digits and / . _ -, which can be
        /// embedded in scripts without quoting trouble. An empty string fails the leading-slash
        /// test.
        /// </summary>
        public static bool IsPlainPath(string path)
        {
            if (!path.StartsWith("/", StringComparison.Ordinal)) return false;
            return path.All(character => (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z')
                || (character >= '0' && character <= '9') || character == '/' || character == '.' || character == '_' || character == '-');
        }

        /// <summary>
        /// Whether a path is one of our transfer folders directly below the temp folder.
        /// </summary>
        public static bool IsFolder(string path, string tempFolder)
        {
            // Example: temp folder /tmp gives the prefix /tmp/melsavel-sync. either with or
            // without a trailing slash.
            var prefix = (tempFolder.EndsWith("/", StringComparison.Ordinal) ? tempFolder : tempFolder + "/") + FolderPrefix;
            if (!IsPlainPath(tempFolder) || !path.StartsWith(prefix, StringComparison.Ordinal)) return false;
            var tail = path.Substring(prefix.Length);
            // The tail must be at least six ASCII letters or digits, as mktemp makes from XXXXXX;
            // since a slash is rejected, only direct children of the temp folder match.
            return tail.Length >= 6 && tail.All(character => (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9'));
        }

        /// <summary>
        /// The database tools looked for, and the folders their installers commonly use.
        /// </summary>
        public static readonly IReadOnlyList<string> ToolNames = new[] { "pg_dump", "pg_restore", "mysqldump", "mysql", "mariadb-dump", "mariadb" };
        /// <summary>
        /// These are written unquoted into a for list, so the remote shell expands the globs; a
        /// pattern that matches nothing stays literal and fails the directory test.
        /// </summary>
        public static readonly IReadOnlyList<string> CandidateFolders = new[]
        {
            "/usr/lib/postgresql/*/bin", "/usr/pgsql-*/bin", "/usr/libexec/postgresql*", "/usr/lib/postgresql*/bin", "/usr/local/pgsql/bin",
            "/opt/homebrew/opt/postgresql@*/bin", "/opt/homebrew/opt/postgresql/bin", "/opt/homebrew/opt/libpq/bin", "/usr/local/opt/postgresql@*/bin", "/usr/local/opt/postgresql/bin", "/usr/local/opt/libpq/bin",
            "/Applications/Postgres.app/Contents/Versions/*/bin", "/Library/PostgreSQL/*/bin", "/opt/PostgreSQL/*/bin", "/Users/Shared/DBngin/postgresql/*/bin",
            "/opt/homebrew/opt/mysql*/bin", "/opt/homebrew/opt/mariadb*/bin", "/usr/local/opt/mysql*/bin", "/usr/local/opt/mariadb*/bin", "/usr/local/mysql/bin", "/usr/local/mariadb/bin", "/Users/Shared/DBngin/mysql/*/bin", "/Users/Shared/DBngin/mariadb/*/bin",
            "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin", "/bin",
        };

        // What the dump is squeezed through: pigz first, then gzip.
        public static readonly IReadOnlyList<string> CompressorNames = new[] { "pigz", "gzip" };
        public static readonly IReadOnlyList<string> CompressorFolders = new[] { "/usr/bin", "/bin", "/usr/local/bin", "/opt/homebrew/bin", "/opt/local/bin" };
        /// <summary>
        /// Folders allowed to be world-writable when the sticky bit is set; tp_unsafe reports any
        /// other world-writable folder.
        /// </summary>
        private static readonly IReadOnlyList<string> SharedStickyFolders = new[] { "/tmp", "/private/tmp", "/Users/Shared" };

        // Every line of the answer starts with its kind.
        public static string Probe(string marker, IReadOnlyList<string> folders = null, IReadOnlyList<string> compressorFolders = null)
        {
            // The answer holds the marker line, then lines tagged U (user id), S (uname -s), D
            // (temp folder: path, ok or skip, df line or reason), C (tool: name, path, ok or skip,
            // version line or reason) and Z (compressor: name, path, ok or skip, level and
            // optional applet, or reason).
            folders = folders ?? CandidateFolders;
            // tp_zip round-trips the word melsavel through compress and decompress, first with -1,
            // then with no level; when the resolved binary's base name differs from the asked
            // name, it retries with that name as the first argument. For each compressor, a
            // working PATH hit moves on to the next name, otherwise the folders are tried until
            // one works.
            compressorFolders = compressorFolders ?? CompressorFolders;
            // Tools are looked up first through command -v, keeping only absolute results, then in
            // every candidate folder. tp_try ignores non-executables, de-duplicates by resolved
            // path in the bar-delimited tp_seen list, skips pg_wrapper, and asks the version with
            // a cleared environment, keeping only its first line.
            var names = string.Join(" ", ToolNames);
            // The sticky folders joined by bars form one case alternation. tp_unsafe walks from
            // the path up to /, splitting ls -ldn with globbing off: owner ($3) must be 0 or the
            // user; a w in the others slot fails unless sticky and listed; group write fails when
            // the group ($4) is not 0, apart from one Darwin exception. It prints a reason and
            // succeeds when unsafe.
            var stickyFolders = string.Join("|", SharedStickyFolders.Select(Quote));

            // tp_real follows at most 20 symbolic links by reading the text after " -> " in ls
            // -ld, resolving relative targets against the link's folder, then resolves the final
            // folder with cd -P and pwd -P. tp_temp tries TMPDIR before /tmp.
            return string.Join("\n", new[]
            {
                "unset CDPATH",
                "tp_uid=$(id -u 2>/dev/null </dev/null)",
                "tp_sys=$(uname -s 2>/dev/null </dev/null)",
                "printf '%s\\n' " + Quote(marker),
                "printf 'U\\t%s\\n' \"$tp_uid\"",
                "printf 'S\\t%s\\n' \"$tp_sys\"",

                // Resolves a path, following every link.
                "tp_real() {",
                "  tp_f=$1",
                "  tp_n=0",
                "  while [ -h \"$tp_f\" ]; do",
                "    tp_n=$((tp_n + 1))",
                "    if [ \"$tp_n\" -gt 20 ]; then",
                "      return 1",
                "    fi",
                "    tp_l=$(ls -ld \"$tp_f\" 2>/dev/null </dev/null) || return 1",
                "    tp_t=${tp_l#* -> }",
                "    if [ \"$tp_t\" = \"$tp_l\" ]; then",
                "      return 1",
                "    fi",
                "    case $tp_t in",
                "      /*) tp_f=$tp_t ;;",
                "      *) tp_f=$(dirname \"$tp_f\")/$tp_t ;;",
                "    esac",
                "  done",
                "  tp_r=$(cd -P \"$(dirname \"$tp_f\")\" 2>/dev/null && pwd -P) || return 1",
                "  case $tp_r in",
                "    /) printf '/%s\\n' \"$(basename \"$tp_f\")\" ;;",
                "    *) printf '%s/%s\\n' \"$tp_r\" \"$(basename \"$tp_f\")\" ;;",
                "  esac",
                "}",

                // Why a path may not be trusted: another user owns it, or
                // others can write to it or to a folder above it.
                "tp_unsafe() {",
                "  tp_p=$1",
                "  while :; do",
                "    tp_s=$(ls -ldn \"$tp_p\" 2>/dev/null </dev/null)",
                "    set -f",
                "    set -- $tp_s",
                "    set +f",
                "    if [ \"$#\" -lt 4 ]; then",
                "      printf \"can't read %s\" \"$tp_p\"",
                "      return 0",
                "    fi",
                "    if [ \"$3\" != 0 ] && [ \"$3\" != \"$tp_uid\" ]; then",
                "      printf '%s belongs to another user' \"$tp_p\"",
                "      return 0",
                "    fi",
                "    case $1 in",
                "      ????????w*)",
                "        case $1 in",
                "          ?????????[tT]*)",
                "            case $tp_p in",
                "              " + stickyFolders + ") ;;",
                "              *) printf 'everyone can write to %s' \"$tp_p\"; return 0 ;;",
                "            esac ;;",
                "          *) printf 'everyone can write to %s' \"$tp_p\"; return 0 ;;",
                "        esac ;;",
                "      ?????w*)",
                "        if [ \"$4\" != 0 ]; then",
                "          if [ \"$tp_sys\" != Darwin ] || [ \"$4\" != 80 ]; then",
                "            printf 'its group can write to %s' \"$tp_p\"",
                "            return 0",
                "          fi",
                "        fi ;;",
                "    esac",

                "    if [ \"$tp_p\" = / ]; then",
                "      return 1",
                "    fi",
                "    tp_p=$(dirname \"$tp_p\")",
                "  done",
                "}",
                "tp_seen='|'",
                "tp_try() {",
                "  if [ ! -f \"$2\" ] || [ ! -x \"$2\" ]; then",
                "    return 0",
                "  fi",
                "  if ! tp_x=$(tp_real \"$2\"); then",
                "    printf 'C\\t%s\\t%s\\tskip\\t%s\\n' \"$1\" \"$2\" \"its links can't be followed\"",
                "    return 0",
                "  fi",
                "  case $tp_seen in",
                "    *\"|$tp_x|\"*) return 0 ;;",
                "  esac",
                "  tp_seen=\"$tp_seen$tp_x|\"",
                "  case $(basename \"$tp_x\") in",
                "    pg_wrapper|pg_wrapper.*) return 0 ;;",
                "  esac",
                "  if tp_why=$(tp_unsafe \"$tp_x\"); then",
                "    printf 'C\\t%s\\t%s\\tskip\\t%s\\n' \"$1\" \"$tp_x\" \"$tp_why\"",
                "    return 0",
                "  fi",

                // The version, asked for with a clean environment.
                "  tp_v=$(env -i PATH=/usr/bin:/bin \"HOME=$HOME\" LANG=C \"$tp_x\" --version </dev/null 2>&1 | head -n 1)",
                "  printf 'C\\t%s\\t%s\\tok\\t%s\\n' \"$1\" \"$tp_x\" \"$tp_v\"",
                "}",
                "tp_temp() {",
                "  tp_t=$(cd -P \"$1\" 2>/dev/null && pwd -P) || return 0",
                "  if tp_why=$(tp_unsafe \"$tp_t\"); then",
                "    printf 'D\\t%s\\tskip\\t%s\\n' \"$tp_t\" \"$tp_why\"",
                "    return 0",
                "  fi",
                "  printf 'D\\t%s\\tok\\t%s\\n' \"$tp_t\" \"$(df -Pk \"$tp_t\" 2>/dev/null </dev/null | tail -n 1)\"",
                "}",
                "if [ -n \"$TMPDIR\" ]; then",
                "  tp_temp \"$TMPDIR\"",
                "fi",
                "tp_temp /tmp",
                "for tp_n in " + names + "; do",
                "  if tp_c=$(command -v \"$tp_n\" 2>/dev/null); then",
                "    case $tp_c in",
                "      /*) tp_try \"$tp_n\" \"$tp_c\" ;;",
                "    esac",
                "  fi",
                "done",
                "for tp_d in " + string.Join(" ", folders) + "; do",
                "  if [ -d \"$tp_d\" ]; then",
                "    for tp_n in " + names + "; do",
                "      tp_try \"$tp_n\" \"$tp_d/$tp_n\"",
                "    done",
                "  fi",
                "done",

                "tp_zseen='|'",
                "tp_zip() {",
                "  if [ ! -f \"$2\" ] || [ ! -x \"$2\" ]; then",
                "    return 1",
                "  fi",
                "  if ! tp_zx=$(tp_real \"$2\"); then",
                "    printf 'Z\\t%s\\t%s\\tskip\\t%s\\n' \"$1\" \"$2\" \"its links can't be followed\"",
                "    return 1",
                "  fi",
                "  case $tp_zseen in",
                "    *\"|$tp_zx|\"*) return 1 ;;",
                "  esac",
                "  tp_zseen=\"$tp_zseen$tp_zx|\"",
                "  if tp_why=$(tp_unsafe \"$tp_zx\"); then",
                "    printf 'Z\\t%s\\t%s\\tskip\\t%s\\n' \"$1\" \"$tp_zx\" \"$tp_why\"",
                "    return 1",
                "  fi",

                // Tried with and without a level word, then as a multi-call
                // binary under the asked name.
                "  for tp_zl in -1 ''; do",
                "    tp_zo=$(printf 'melsavel\\n' | env -i PATH=/usr/bin:/bin LANG=C \"$tp_zx\" -c $tp_zl 2>/dev/null |",
                "      env -i PATH=/usr/bin:/bin LANG=C \"$tp_zx\" -dc 2>/dev/null)",
                "    if [ \"$tp_zo\" = melsavel ]; then",
                "      printf 'Z\\t%s\\t%s\\tok\\t%s\\n' \"$1\" \"$tp_zx\" \"$tp_zl\"",
                "      return 0",
                "    fi",
                "  done",
                "  if [ \"$(basename \"$tp_zx\")\" != \"$1\" ]; then",
                "    for tp_zl in -1 ''; do",
                "      tp_zo=$(printf 'melsavel\\n' | env -i PATH=/usr/bin:/bin LANG=C \"$tp_zx\" \"$1\" -c $tp_zl 2>/dev/null |",
                "        env -i PATH=/usr/bin:/bin LANG=C \"$tp_zx\" \"$1\" -dc 2>/dev/null)",
                "      if [ \"$tp_zo\" = melsavel ]; then",
                "        printf 'Z\\t%s\\t%s\\tok\\t%s\\t%s\\n' \"$1\" \"$tp_zx\" \"$tp_zl\" \"$1\"",
                "        return 0",
                "      fi",
                "    done",
                "  fi",
                "  printf 'Z\\t%s\\t%s\\tskip\\t%s\\n' \"$1\" \"$tp_zx\" \"it doesn't give back what it compressed\"",
                "  return 1",
                "}",
                "for tp_z in " + string.Join(" ", CompressorNames) + "; do",
                "  if tp_c=$(command -v \"$tp_z\" 2>/dev/null); then",
                "    case $tp_c in",
                "      /*) tp_zip \"$tp_z\" \"$tp_c\" && continue ;;",
                "    esac",
                "  fi",
                "  for tp_zd in " + string.Join(" ", compressorFolders) + "; do",
                "    tp_zip \"$tp_z\" \"$tp_zd/$tp_z\" && break",
                "  done",
                "done",

                "exit 0",
                "",
            });
        }

        /// <summary>Everything after our marker line.</summary>
        public static SyncHostProbe ParseProbe(byte[] output, string marker)
        {
            // Anything before the marker, such as output from the login shell, is dropped; no
            // marker means the script never ran far enough.
            var body = AfterMarker(output, marker);
            if (body == null) throw new SyncError(Localizer.Localized("Sync_host_probe_no_output"));
            var text = Text(body);
            // The system stays empty when no S line arrives, which passes the Windows check below.
            var system = "";
            (string path, long? free)? folder = null;
            // skipped gathers rejected temp folders and only enriches the no-folder error;
            // rejected gathers tool and compressor rejections and is returned as Skipped.
            var skipped = new List<string>();
            var tools = new List<SyncHostTool>();
            var compressors = new List<SyncHostCompressor>();
            var rejected = new List<string>();

            foreach (var line in SplitOnNewline(text))
            {
                // A limit of five fields keeps everything after the fourth tab in parts[4], so a
                // version line with tabs, or a Z line's level and applet, stays whole.
                var parts = line.Split(new[] { '\t' }, 5);
                switch (parts[0])
                {
                    case "S": system = parts.Length > 1 ? parts[1] : ""; break;
                    case "D":
                        // Only the first acceptable D line is used; since TMPDIR is probed before
                        // /tmp, it wins when usable.
                        if (parts.Length < 4 || folder != null) break;
                        var path = parts[1];
                        if (parts[2] != "ok")
                        {
                            skipped.Add(string.Format(Localizer.Localized("Sync_host_path_reason"), path, parts[3]));
                            break;
                        }
                        // A folder passed by the host is still rejected here unless IsPlainPath
                        // accepts it, because its path is later written into scripts.
                        if (!IsPlainPath(path))
                        {
                            skipped.Add(string.Format(Localizer.Localized("Sync_host_folder_characters"), path));
                            break;
                        }
                        // The free space is taken from the df line; it may be null when that line
                        // cannot be read.
                        folder = (path, FreeBytes(parts[3]));
                        break;
                    case "C":
                        if (parts.Length < 5) break;
                        var name = parts[1];
                        var location = parts[2];
                        if (parts[3] != "ok")
                        {
                            rejected.Add(string.Format(Localizer.Localized("Sync_host_path_reason"), location, parts[4]));
                            break;
                        }
                        // A tool reported ok can still be rejected when its name is unknown or its
                        // version line cannot be read; Tool returns null in both cases.
                        var tool = Tool(name, location, parts[4]);
                        if (tool != null) tools.Add(tool);
                        else rejected.Add(string.Format(Localizer.Localized("Sync_host_unknown_version"), location, parts[4]));
                        break;

                    // The level word, then the applet name when the binary is
                    // a multi-call one.
                    case "Z":
                        if (parts.Length < 5) break;
                        var name2 = parts[1]; var location2 = parts[2];
                        // Unknown names, relative paths and any second line for a name already
                        // kept are ignored, so the first working binary per compressor name wins.
                        if (!CompressorNames.Contains(name2) || !location2.StartsWith("/", StringComparison.Ordinal) || compressors.Any(compressor => compressor.Name == name2)) break;
                        if (parts[3] != "ok") { rejected.Add(string.Format(Localizer.Localized("Sync_host_path_reason"), location2, parts[4])); break; }
                        // Example: parts[4] "-1\tpigz" gives level -1 and applet pigz; "" gives an
                        // empty level and no applet.
                        var bits = parts[4].Split(new[] { '\t' });
                        (string level, string applet) = (bits[0], bits.Length > 1 && bits[1].Length > 0 ? bits[1] : null);
                        // Only the two levels the probe tries are accepted, and an applet must
                        // equal the compressor's own name.
                        if (level == "-1" || level.Length == 0)
                            if (applet == null || applet == name2) compressors.Add(new SyncHostCompressor { Name = name2, Path = location2, TakesLevel = level == "-1", Applet = applet });
                        break;
                }
            }
            var upper = system.ToUpperInvariant();
            // uname -s values such as CYGWIN_NT-10.0 or MINGW64_NT-10.0 start with these prefixes,
            // so such hosts are refused after all lines are read.
            if (upper.StartsWith("CYGWIN", StringComparison.Ordinal) || upper.StartsWith("MINGW", StringComparison.Ordinal) || upper.StartsWith("MSYS", StringComparison.Ordinal) || upper.IndexOf("WINDOWS", StringComparison.Ordinal) >= 0)
                throw new SyncError(Localizer.Localized("Sync_host_runs_windows"));
            if (folder == null)
            {
                var detail = skipped.Count == 0 ? "" : " (" + string.Join("; ", skipped) + ")";
                throw new SyncError(Localizer.Localized("Sync_host_no_private_temp") + detail);
            }
            // Tools and Compressors keep the host's discovery order, so PATH hits come before
            // folder hits.
            return new SyncHostProbe { System = system, TempFolder = folder.Value.path, FreeBytes = folder.Value.free, Tools = tools, Skipped = rejected, Compressors = compressors };
        }

        /// <summary>
        /// Returns null for unknown names, relative paths or an unreadable version.
        /// </summary>
        public static SyncHostTool Tool(string name, string path, string versionLine)
        {
            SyncHostToolRole role;
            switch (name)
            {
                case "pg_dump": role = SyncHostToolRole.PgDump; break;
                case "pg_restore": role = SyncHostToolRole.PgRestore; break;
                case "mysqldump":
                case "mariadb-dump": role = SyncHostToolRole.MySQLDump; break;
                case "mysql":
                case "mariadb": role = SyncHostToolRole.MySQLClient; break;
                default: return null;
            }

            // Postgres' tools name their product before the version; MySQL's
            // and MariaDB's versions follow `Distrib `, ` from ` or ` Ver `.
            if (!path.StartsWith("/", StringComparison.Ordinal)) return null;
            // Example: "pg_dump (PostgreSQL) 16.2" yields major 16, minor 2, text 16.2.
            if (role == SyncHostToolRole.PgDump || role == SyncHostToolRole.PgRestore)
            {
                const string banner = "(PostgreSQL) ";
                var index = versionLine.IndexOf(banner, StringComparison.Ordinal);
                if (index < 0) return null;
                var number = VersionNumber(versionLine.Substring(index + banner.Length));
                if (number == null) return null;
                return new SyncHostTool { Name = name, Path = path, Role = role, Vendor = SyncEngine.PostgreSQL, Version = number.Value.version, VersionText = number.Value.text };
            }
            // The vendor is MariaDB whenever that word occurs anywhere in the line, otherwise
            // MySQL.
            var vendor = versionLine.IndexOf("MariaDB", StringComparison.Ordinal) >= 0 ? SyncEngine.MariaDB : SyncEngine.MySQL;
            string rest = null;
            // Markers are tried in this order and the first one present wins. Example: "mysql  Ver
            // 15.1 Distrib 10.11.6-MariaDB" contains Distrib, so the version is 10.11, not 15.1;
            // "mysqldump  Ver 8.0.36 for Linux" falls through to Ver and gives 8.0.
            foreach (var marker in new[] { "Distrib ", " from ", " Ver " })
            {
                var at = versionLine.IndexOf(marker, StringComparison.Ordinal);
                if (at >= 0) { rest = versionLine.Substring(at + marker.Length); break; }
            }
            if (rest != null)
            {
                var number = VersionNumber(rest);
                if (number != null)
                    return new SyncHostTool { Name = name, Path = path, Role = role, Vendor = vendor, Version = number.Value.version, VersionText = number.Value.text };
            }
            return null;
        }

        /// <summary>
        /// Reads a leading version such as "8.0.36 for Linux" into major 8, minor 0 and text
        /// 8.0.36; null when no major number can be parsed.
        /// </summary>
        private static (SyncVersion version, string text)? VersionNumber(string text)
        {
            var trimmed = TrimWhitespaces(text);
            // Takes the leading characters the predicate accepts, digits and dots, so the token
            // stops at the first space or letter.
            var token = trimmed.Substring(0, PrefixLength(trimmed, 0, (value, index, length) => IsNumber(value, index) || (length == 1 && value[index] == '.')));
            var parts = token.Split('.');
            int major;
            var majorValue = ParseInt(parts[0]);
            if (!(majorValue is int mj0)) return null; else major = mj0;
            // A missing or unreadable minor part counts as 0, so "15 beta" gives 15.0.
            var minor = parts.Length > 1 ? (ParseInt(parts[1]) is int mn0 ? mn0 : 0) : 0;
            var text2 = token;
            while (text2.EndsWith(".", StringComparison.Ordinal)) text2 = text2.Substring(0, text2.Length - 1);
            return (new SyncVersion(major, minor), text2);
        }

        /// <summary>
        /// From one line of `df -Pk DIR`. The filesystem may be named with
        /// spaces, so the fields are found from the end: the available
        /// kilobytes come just before the capacity percentage.
        /// </summary>
        public static long? FreeBytes(string dfLine)
        {
            // Example: "/dev/disk1s1 488245288 123 356000000 26% /" splits into six fields; the
            // scan from the end finds 26% at index 4, so index 3 gives 356000000 KiB, that is
            // 364544000000 bytes.
            var fields = dfLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var percent = -1;
            for (var index = fields.Length - 1; index >= 0; index--)
            {
                var field = fields[index];
                // A field counts as the capacity only when everything but its final % sign is
                // digits.
                if (field.EndsWith("%", StringComparison.Ordinal) && PrefixLength(field, 0, (value, at, length) => IsNumber(value, at)) >= field.Length - 1)
                { percent = index; break; }
            }
            // No percentage, or one in the first field with nothing before it, yields null rather
            // than a guess.
            if (percent < 1 || !(ParseInt64(fields[percent - 1]) is long available)) return null;
            return available * 1024;
        }

        /// <summary>
        /// Everything after `MARKER`'s own line.
        /// </summary>
        public static byte[] AfterMarker(byte[] output, string marker)
        {
            // Matching the marker with its newline ensures it is the whole line the script
            // printed; the first occurrence is used.
            var needle = Encoding.UTF8.GetBytes(marker + "\n");
            var index = IndexOf(output, output.Length, needle);
            if (index < 0) return null;
            // A marker at the very end yields an empty array, not null, so callers can tell "ran
            // but printed nothing" from "no marker".
            var result = new byte[output.Length - index - needle.Length];
            Array.Copy(output, index + needle.Length, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Plain forward byte search over the first count bytes, returning the first match or -1;
        /// an empty needle matches at 0.
        /// </summary>
        private static int IndexOf(byte[] haystack, int count, byte[] needle)
        {
            if (needle.Length == 0) return 0;
            for (var start = 0; start <= count - needle.Length; start++)
            {
                if (haystack[start] != needle[0]) continue;
                var matched = true;
                for (var index = 1; index < needle.Length; index++) if (haystack[start + index] != needle[index]) { matched = false; break; }
                if (matched) return start;
            }
            return -1;
        }

        /// <summary>
        /// Creates the transfer folder below `tempFolder` with `mktemp` and
        /// writes the given files and the run, kill and upload scripts into
        /// it; answers with the marker, the folder and its `df` line.
        /// </summary>
        public static string Prepare(string marker, string tempFolder, IReadOnlyList<SyncHostFile> files, string run, string kill, SyncHostCompressor compressor = null)
        {
            var upload = Upload(compressor);
            // The delimiter must avoid every text embedded as a here-document, including the
            // generated upload script.
            var delimiter = MakeDelimiter(files.Select(file => file.Contents).Concat(new[] { run, kill, upload }));
            // Content ending in a plain newline gets the delimiter straight after it; any other
            // ending, including \r\n, gets a newline first so the delimiter stands on its own
            // line.
            string HereDocument(string contents)
            {
                return contents.EndsWith("\n", StringComparison.Ordinal) && !contents.EndsWith("\r\n", StringComparison.Ordinal)
                    ? contents + delimiter + "\n"
                    : contents + "\n" + delimiter + "\n";
            }
            var parent = tempFolder.EndsWith("/", StringComparison.Ordinal) ? tempFolder : tempFolder + "/";
            // The template is quoted so mktemp receives it untouched; only the trailing XXXXXX is
            // replaced.
            var template = Quote(parent + FolderPrefix + "XXXXXX");
            // set -e aborts on the first failed step, and the EXIT trap removes the half-built
            // folder. The case check allows only letters, digits and / . _ - below the expected
            // prefix, so the folder can later be written inside single quotes.
            var script = new StringBuilder(string.Join("\n", new[]
            {
                "set -e",
                "umask 077",
                "tp_d=$(mktemp -d " + template + " </dev/null)",
                "trap 'rm -rf \"$tp_d\"' EXIT",
                "case $tp_d in",
                "  *[!A-Za-z0-9/._-]*) exit 1 ;;",
                "  " + Quote(parent) + FolderPrefix + "*) ;;",
                "  *) exit 1 ;;",
                "esac",
                ""
            }));
            // The quoted delimiter stops the shell expanding $, backquotes or backslashes in the
            // contents, so files arrive byte for byte.
            foreach (var file in files)
                script.Append("cat > \"$tp_d/" + file.Name + "\" <<'" + delimiter + "'\n" + HereDocument(file.Contents));
            foreach (var (name, contents) in new[] { (RunFileName, run), (KillFileName, kill), (UploadFileName, upload) })
            {
                // Each script first gets a line setting d to its own folder, which the script
                // bodies and every "$d" word rely on; the body is then appended after it.
                script.Append("printf \"d='%s'\\n\" \"$tp_d\" > \"$tp_d/" + name + "\"\n");
                script.Append("cat >> \"$tp_d/" + name + "\" <<'" + delimiter + "'\n" + HereDocument(contents));
            }
            // Clearing the trap keeps the folder once every file is written. The marker, the
            // folder path and its df line are what ParsePrepare reads.
            script.Append(string.Join("\n", new[]
            {
                "trap - EXIT",
                "printf '%s\\n' " + Quote(marker),
                "printf '%s\\n' \"$tp_d\"",
                "df -Pk \"$tp_d\" 2>/dev/null </dev/null | tail -n 1 || true",
                ""
            }));
            return script.ToString();
        }

        /// <summary>
        /// The folder <see cref="Prepare"/> created, when it is one of ours,
        /// and the free space beside it.
        /// </summary>
        public static (string folder, long? free)? ParsePrepare(byte[] output, string marker, string tempFolder)
        {
            // Null on any doubt: no marker, no lines, or a folder that is not a direct
            // mktemp-style child of tempFolder.
            var body = AfterMarker(output, marker);
            if (body == null) return null;
            var lines = SplitOnNewline(Text(body));
            if (lines.Count == 0 || !IsFolder(lines[0], tempFolder)) return null;
            // The df line is optional; without it free space is null.
            return (lines[0], lines.Count > 1 ? FreeBytes(lines[1]) : null);
        }

        /// <summary>
        /// The run script: starts the tool with a clean environment and our
        /// redirections, and records the shell's pid for the kill script.
        /// </summary>
        public static string Run(SyncToolInvocation invocation, string placeholder, bool removesFolder, IReadOnlyList<string> secretFiles = null)
        {
            secretFiles = secretFiles ?? Array.Empty<string>();
            // The tool starts from an emptied environment with a fixed PATH, the caller's HOME and
            // LANG=C, plus only the invocation's own variables.
            var environment = new List<string> { "env", "-i", "'PATH=/usr/bin:/bin'", "\"HOME=$HOME\"", "'LANG=C'" };
            var keys = invocation.Environment.Keys.ToList();
            // Sorting ordinally makes the same invocation always produce the same script text.
            keys.Sort(string.CompareOrdinal);
            foreach (var name in keys) environment.Add(Word(name + "=" + invocation.Environment[name], placeholder));
            environment.Add(Word(invocation.Executable, placeholder));
            environment.AddRange(invocation.Arguments.Select(argument => Word(argument, placeholder)));

            var readPrefix = "";
            // With a stdin prefix, the prefix and the input file are piped into the tool, and a
            // failed cat leaves the read.failed marker; without a prefix the file is redirected
            // directly, and with no file the tool reads /dev/null.
            if (invocation.StdinFile is string stdin)
                if (invocation.StdinPrefix is string prefix)
                    readPrefix = "{ printf '%s' " + Quote(prefix) + " && cat " + Word(stdin, placeholder) + " || : >\"$d/" + ReadFailedFileName + "\"; } 3<&- | ";
                else environment.Add("<" + Word(stdin, placeholder));
            else environment.Add("</dev/null");
            if (invocation.StdoutFile is string stdout) environment.Add(">" + Word(stdout, placeholder));
            else environment.Add(">/dev/null");
            // Closing descriptor 3 keeps the tool from holding the saved connection input.
            environment.Add("3<&-");

            // umask 077 makes created files private; the shell's pid is written as the process
            // group number that Kill and CleanUp signal.
            var script = "umask 077\nprintf '%s\\n' \"$$\" > \"$d/" + GroupFileName + "\"\n";

            // When the folder is kept, only the pgid file and the secret files are removed on
            // exit.
            if (removesFolder) script += "trap 'rm -rf \"$d\"' EXIT\n";
            else
            {
                // Secret names must be single plain components: pass.cnf is kept, while ../x or a
                // name with a space is left out of the trap.
                var names = new[] { GroupFileName }.Concat(secretFiles).Where(name => IsPlainPath("/" + name) && name.IndexOf('/') < 0);
                script += "trap 'rm -f" + string.Concat(names.Select(name => " \"$d/" + name + "\"")) + "' EXIT\n";
            }
            // Background jobs in a non-interactive shell read /dev/null, so the connection input
            // is saved as descriptor 3 first; the watcher reads it until end of input, which
            // happens when the connection goes away, then sends TERM to the process group. A HUP,
            // INT or TERM forwards TERM to the tool, waits for it and exits 143.
            var lines = new List<string>
            {
                // 143 is 128 + SIGTERM.
                "trap 'kill -TERM \"$tp_p\" 2>/dev/null; wait \"$tp_p\"; exit 143' HUP INT TERM",
                "cd \"$d\"",
                "exec 3<&0",
                "{ cat >/dev/null 2>&1; kill -s TERM -- \"-$$\" 2>/dev/null; } <&3 >/dev/null 2>&1 &",
                readPrefix + string.Join(" ", environment) + " &",
                "tp_p=$!",
                "wait \"$tp_p\"",
                "tp_s=$?"
            };
            // A tool that succeeded on a truncated input still fails the run when the read marker
            // exists.
            if (readPrefix.Length > 0) lines.Add("if [ \"$tp_s\" -eq 0 ] && [ -e \"$d/" + ReadFailedFileName + "\" ]; then tp_s=1; fi");
            lines.Add("exit \"$tp_s\"");
            lines.Add("");
            script += string.Join("\n", lines);
            return script;
        }

        /// <summary>
        /// Kills the process group the run script recorded.
        /// </summary>
        public static string Kill()
        {
            // Reads the recorded group number, gives up quietly when it is missing or not all
            // digits, sends KILL to the whole group and removes the file; it always exits 0.
            return string.Join("\n", new[]
            {
                "tp_p=$(cat \"$d/pgid\" 2>/dev/null) || exit 0",
                "case $tp_p in",
                "  ''|*[!0-9]*) exit 0 ;;",
                "esac",
                "kill -s KILL -- \"-$tp_p\" 2>/dev/null",
                "rm -f \"$d/pgid\"",
                "exit 0",
                "",
            });
        }

        /// <summary>
        /// Writes standard input to the part file — with `cat`, or through
        /// the chosen compressor told to decompress.
        /// </summary>
        public static string Upload(SyncHostCompressor compressor = null)
        {
            // With a compressor, the incoming compressed stream is decompressed on the host, so
            // the part file always holds the plain dump.
            var copy = compressor == null ? "cat" : CompressorCommand(compressor, decompresses: true);
            // exec replaces the shell, so the copy command reads the connection input directly and
            // its exit status is the script's.
            return string.Join("\n", new[] { "umask 077", "exec " + copy + " > \"$d/" + PartFileName + "\"", "" });
        }

        /// <summary>
        /// Runs under `env -i`, so the user's environment cannot change the tool.
        /// </summary>
        public static string CompressorCommand(SyncHostCompressor compressor, bool decompresses)
        {
            // Compression uses -c -1 only when the probe found the level accepted; decompression
            // always uses -dc.
            var direction = decompresses ? "-dc" : (compressor.TakesLevel ? "-c -1" : "-c");
            // A multi-call binary gets its applet name as the first argument, matching how the
            // probe verified it.
            return "env -i 'PATH=/usr/bin:/bin' 'LANG=C' " + Quote(compressor.Path) + (compressor.Applet is string applet ? " " + Quote(applet) : "") + " " + direction;
        }

        /// <summary>
        /// The commands that start the transfer folder's run, kill and upload scripts.
        /// </summary>
        public static string RunCommand(string folder) { return "exec /bin/sh " + Quote(folder + "/" + RunFileName); }
        /// <summary>
        /// All three commands run a script by its absolute path with /bin/sh; the folder is
        /// single-quoted.
        /// </summary>
        public static string CancelCommand(string folder) { return "exec /bin/sh " + Quote(folder + "/" + KillFileName); }
        public static string UploadCommand(string folder) { return "exec /bin/sh " + Quote(folder + "/" + UploadFileName); }

        /// <summary>
        /// Exits with 3 when the file is missing; otherwise prints the marker
        /// and the file's size, then the file, compressed when a compressor
        /// is given.
        /// </summary>
        public static string Download(string marker, string path, SyncHostCompressor compressor = null)
        {
            // The size line is that of the file on the host, before any compression, so the reader
            // can check the decompressed length.
            var copy = compressor == null ? "cat \"$tp_f\" </dev/null" : CompressorCommand(compressor, decompresses: false) + " < \"$tp_f\"";
            // Exit 3 comes before the marker, so a missing file leaves no marker and ParseSize
            // returns null.
            return string.Join("\n", new[]
            {
                "tp_f=" + Quote(path),
                "if [ ! -f \"$tp_f\" ]; then", "  exit 3", "fi",
                "printf '%s\\n' " + Quote(marker),
                "wc -c < \"$tp_f\" | tr -d ' '",
                "exec " + copy, ""
            });
        }

        /// <summary>
        /// Prints the part file's size and moves it into place only when it
        /// is the expected one.
        /// </summary>
        public static string FinishUpload(string marker, string folder, long size)
        {
            // Unlike Download, the marker comes before the existence check. The printed size lets
            // the caller compare through ParseSize; the part file becomes the dump only on an
            // exact match, and a failed move exits 1.
            return string.Join("\n", new[]
            {
                "tp_f=" + Quote(folder + "/" + PartFileName),
                "printf '%s\\n' " + Quote(marker),
                "if [ ! -f \"$tp_f\" ]; then", "  exit 3", "fi",
                "tp_s=$(wc -c < \"$tp_f\" | tr -d ' ')",
                "printf '%s\\n' \"$tp_s\"",
                "if [ \"$tp_s\" = '" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "' ]; then",
                "  mv -f \"$tp_f\" " + Quote(folder + "/" + DumpFileName) + " || exit 1",
                "fi", ""
            });
        }

        /// <summary>
        /// The first line after the marker, as a number.
        /// </summary>
        public static long? ParseSize(byte[] output, string marker)
        {
            var body = AfterMarker(output, marker);
            // Null when the marker is missing or the first line after it, once trimmed, is not a
            // number; an empty body reads as an empty line.
            return body == null ? (long?)null : ParseInt64(TrimWhitespaces(SplitOnNewline(Text(body)).FirstOrDefault() ?? ""));
        }

        /// <summary>
        /// Stops and removes the given transfer folders, then removes our own
        /// stale ones whose process group is no longer alive.
        /// </summary>
        public static string CleanUp(string marker, IReadOnlyList<string> folders, string tempFolder)
        {
            // Same prefix rule as IsFolder, so the sweep only globs names Prepare could have made.
            var prefix = (tempFolder.EndsWith("/", StringComparison.Ordinal) ? tempFolder : tempFolder + "/") + FolderPrefix;
            // tp_stop skips non-folders and symbolic links, sends TERM to the recorded group, then
            // checks once a second and sends KILL when the group is still alive after about five
            // checks.
            var script = new StringBuilder(string.Join("\n", new[]
            {
                "tp_uid=$(id -u 2>/dev/null </dev/null)",
                "tp_stop() {",
                "  if [ ! -d \"$1\" ] || [ -h \"$1\" ]; then",
                "    return 0", "  fi",
                "  tp_p=$(cat \"$1/pgid\" 2>/dev/null </dev/null) || return 0",
                "  case $tp_p in",
                "    ''|*[!0-9]*) return 0 ;;",
                "  esac",
                "  kill -s TERM -- \"-$tp_p\" 2>/dev/null || return 0",
                "  tp_n=0",
                "  while kill -s 0 -- \"-$tp_p\" 2>/dev/null; do",
                "    tp_n=$((tp_n + 1))",
                "    if [ \"$tp_n\" -gt 5 ]; then",
                "      kill -s KILL -- \"-$tp_p\" 2>/dev/null",
                "      return 0",
                "    fi",
                "    sleep 1",
                "  done",
                "}", ""
            }));
            // Only folders passing IsFolder are touched, so a path sent back from elsewhere cannot
            // make the script remove anything outside our transfer folders.
            foreach (var folder in folders.Where(folder => IsFolder(folder, tempFolder)))
            {
                script.Append("tp_stop " + Quote(folder) + "\n");
                // The folder is checked again after stopping, and a symbolic link is never removed
                // with rm -rf.
                script.Append("if [ -d " + Quote(folder) + " ] && [ ! -h " + Quote(folder) + " ]; then rm -rf " + Quote(folder) + "; fi\n");
            }
            // The sweep skips links, folders owned by another user id, and folders whose recorded
            // group still answers kill -0. find -mtime +0 prints the folder only when it was last
            // modified more than a whole day ago, so newer folders stay.
            script.Append(string.Join("\n", new[]
            {
                "for tp_f in " + Quote(prefix) + "*; do",
                "  if [ ! -d \"$tp_f\" ] || [ -h \"$tp_f\" ]; then",
                "    continue", "  fi",
                "  tp_s=$(ls -ldn \"$tp_f\" 2>/dev/null </dev/null)",
                "  set -f",
                "  set -- $tp_s",
                "  set +f",
                "  if [ \"$#\" -lt 3 ] || [ \"$3\" != \"$tp_uid\" ]; then",
                "    continue", "  fi",
                "  if [ -f \"$tp_f/pgid\" ]; then",
                "    tp_p=$(cat \"$tp_f/pgid\" 2>/dev/null </dev/null)",
                "    case $tp_p in",
                "      ''|*[!0-9]*) ;;",
                "      *) if kill -s 0 -- \"-$tp_p\" 2>/dev/null; then continue; fi ;;",
                "    esac", "  fi",
                "  if [ -z \"$(find \"$tp_f\" -prune -mtime +" + 0.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 2>/dev/null </dev/null)\" ]; then",
                "    continue", "  fi",
                "  rm -rf \"$tp_f\"",
                "done",
                "printf '%s\\n' " + Quote(marker), ""
            }));
            // The marker is printed last, so seeing it means the cleanup script ran to its end.
            return script.ToString();
        }
    }
}
