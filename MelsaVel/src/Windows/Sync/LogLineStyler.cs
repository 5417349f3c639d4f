/*
 * Classifies each line of a sync or schedule log into a LogLineKind and returns it with the length
 * of any leading bracketed two-digit time stamp. StyleText splits a block into lines and passes
 * each to StyleLine, which strips the stamp and calls Kind. Kind keeps state across calls: whether
 * the header block is still running, and the kind of the last tool output line. Lines must
 * therefore arrive in log order, with one instance per log. Checks run in a fixed order:
 * caller-given exact lines, the header, tool-printed lines, MySQL client errors, localized
 * sentence patterns, ellipsis progress, byte counts, then carry-over from the last tool line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaVel.Source.Windows.Sync
{
    /// <summary>
    /// One line of a sync log, and how it should look.
    /// </summary>
    internal readonly record struct LogStyledLine(string Text, int TimeLength, LogLineKind Kind)
    {
        /// <summary>
        /// True only for Success and Error; ToolError, warnings and every other kind are drawn
        /// normally.
        /// </summary>
        public bool IsBold => Kind is LogLineKind.Success or LogLineKind.Error;
    }

    /// <summary>
    /// Looks at a line of sync log text and works out how it should look.
    /// </summary>
    internal sealed class LogLineStyler
    {
        /// <summary>
        /// Ties the compiled sentence patterns to the language they were built for, so a change of
        /// language can be noticed and the patterns rebuilt.
        /// </summary>
        private sealed record PatternSet(string Language, List<(Regex, LogLineKind)> Patterns, Regex ByteProgress);

        /// <summary>
        /// Shared by every instance and replaced as a whole, never changed in place; Patterns reads
        /// it into a local first, so one call compares and returns the same set.
        /// </summary>
        private static PatternSet patternSet;

        private static readonly Regex Timestamp = new Regex(@"^\[\d\d:\d\d:\d\d\] ");
        /// <summary>
        /// Matches a line opening with a known client tool name and a colon, or a dump_/restore_
        /// name with a lowercase word and a version starting with a digit, such as
        /// "dump_postgres_16.2: ...".
        /// </summary>
        private static readonly Regex ToolLine = new Regex(@"^(?:(?:dump|restore)_[a-z]+_[0-9][\w.]*|pg_dump|pg_dumpall|pg_restore|psql|mysqldump|mysql|mariadb-dump|mariadb|mysqlpump):");
        /// <summary>
        /// Matches MySQL client errors such as "ERROR 1045 (28000): ...", with the code in digits
        /// followed by a space and an opening parenthesis.
        /// </summary>
        private static readonly Regex MySQLError = new Regex(@"^ERROR [0-9]+ \(");

        /// <summary>
        /// True while untimed lines at the top still count as header; it only goes from true to
        /// false.
        /// </summary>
        private bool isInHeader;
        /// <summary>
        /// Kind of the most recent tool line; lines matching no other check inherit it. Reasons,
        /// localized patterns, ellipsis and byte-count lines clear it.
        /// </summary>
        private LogLineKind? toolKind;

        /// <summary>
        /// Exact whole-line overrides, looked up with the trimmed message before any other check.
        /// </summary>
        private readonly IReadOnlyDictionary<string, LogLineKind> reasons;

        private static PatternSet Patterns()
        {
            // A null language becomes "", so the comparison below still detects a switch to or
            // from a set language.
            var compiledLanguage = AppDelegate.AppSetting.Language ?? "";
            var cached = patternSet;

            // The cache is rebuilt when nothing is cached or the language differs; otherwise the
            // compiled regexes are reused.
            if (cached is null || cached.Language != compiledLanguage)
            {
                cached = new PatternSet(
                    compiledLanguage,
                    MakePatterns(),
                    new Regex($"^(?:{PatternText(Localizer.Localized("Sync_bytes_of"))})$",
                        RegexOptions.Singleline));
                patternSet = cached;
            }

            return cached;
        }

        /// <summary>
        /// Keys whose localized sentences mark an error line. MakePatterns tries the error pattern
        /// first, so a line also matching a later kind's sentence stays an error.
        /// </summary>
        private static readonly string[] ErrorKeys =
        {
            "Sync_failed_reason", "Sync_failed_after", "Sync_couldnt_connect_to", "Sync_couldnt_list_tables",
            "Sync_couldnt_sign_in_again", "Sync_couldnt_sign_in_to_run_commands",
            "Sync_couldnt_ask_target_stop_session", "Sync_couldnt_ask_target_session_ended", "Sync_blocked",
            "Sync_restoring_backup_failed", "Schedule_password_command_didnt_finish", "Create_tunneling_failed",
            "Backup_database_failed", "Restore_database_failed", "Schedule_couldnt_copy_to_restore",
            "Schedule_dump_name_no_database", "Schedule_source_into_system_database",
            "Schedule_choose_target_connection", "Sync_works_with_engines", "Schedule_after_script_failed",
            "Schedule_after_script_too_long", "Schedule_backup_couldnt_be_renamed",
            "Schedule_backup_failed_exit", "Schedule_backup_took_longer",
            "Schedule_before_script_failed", "Schedule_before_script_too_long",
            "Schedule_databases_couldnt_be_listed", "Schedule_files_couldnt_be_copied",
            "Schedule_folder_cant_be_read", "Schedule_engines_must_match", "Schedule_sync_couldnt_be_planned",
            "Schedule_sync_failed", "Schedule_sync_took_longer", "Schedule_no_room_to_copy",
            "Schedule_two_sources_one_database", "Schedule_backup_file_missing", "Schedule_backup_file_empty",
            "Schedule_backup_file_not_pg_dump_archive", "Schedule_backup_file_not_tar",
            "Schedule_backup_file_ends_early", "Schedule_backup_file_incomplete_gzip",
            "Schedule_script_couldnt_be_written", "Schedule_script_didnt_start", "Schedule_script_took_longer",
        };

        /// <summary>
        /// Keys for warning lines; "Sync_cancelled" is also used in StatusKeys, where it is built
        /// into a status sentence.
        /// </summary>
        private static readonly string[] WarningKeys =
        {
            "Sync_cancelled", "Sync_cancelling", "Sync_target_may_be_partly_replaced",
            "Schedule_target_partly_replaced_backup_goes_back",
            "Sync_restore_rolled_back", "Sync_restore_rolled_back_unless_committed",
            "Sync_restore_had_committed", "Sync_restore_session_still_on_target",
            "Sync_restore_finished_before_cancel", "Sync_restore_finished_grants_unstoppable",
            "Sync_cancel_stops_restore", "Sync_asked_target_end_session", "Sync_asked_target_cancel_session",
            "Sync_waiting_for_session", "Sync_waiting_prepared_transaction", "Sync_connection_lost_signing_in_again",
            "Schedule_left_out_no_database", "Schedule_left_out_recently_changed",
            "Schedule_waiting_recently_changed", "Schedule_nothing_new_for", "Schedule_no_file_matches",
            "Schedule_nothing_new_to_restore", "Schedule_quit_while_sync_ran",
            "Schedule_quit_while_backup_ran", "Schedule_old_backup_couldnt_be_removed",
            "Schedule_added_option_for_mysqldump_8",
            "Sync_host_fallback",
            "Schedule_changed_since_approved", "Schedule_not_approved_yet",
            "Schedule_newest_dumps_recently_changed", "Schedule_entra_sign_in_needs_you"
            , "Schedule_choose_backup_connection", "Schedule_choose_source_connection",
            "Schedule_choose_backup_databases", "Schedule_choose_sync_databases",
            "Schedule_nothing_to_sync", "Schedule_safe_mode_approve_again", "Schedule_cant_back_up_driver",
            "Schedule_asks_ssh_password_every_time", "Schedule_asks_password_every_time",
            "Schedule_connection_missing", "Schedule_target_connection_missing",
            "Schedule_connection_location_unavailable",
            "Schedule_startup_script_not_approved", "Schedule_option_not_in_schedule",
            "Schedule_tool_not_in_version",
            "Sync_warning_line"
        };

        private static readonly string[] SuccessKeys =
        {
            "Sync_done_in", "Sync_saved", "Schedule_saved_backup_details",
            "Sync_backed_up_target_to", "Sync_was_synced_into", "Sync_databases_were_synced_into",
            "Sync_created_database", "Sync_backup_was_restored", "Sync_owners_grants_put_back",
            "Schedule_script_worked", "Backup_database_completed", "Restore_database_completed",
        };

        private static readonly string[] ProgressKeys =
        {
            "Sync_step_dump", "Sync_step_dump_on_host", "Sync_step_restore", "Sync_step_restore_on_host",
            "Sync_step_restore_file", "Sync_step_restore_file_on_host", "Sync_step_backup",
            "Sync_step_backup_on_host", "Sync_step_list_dump", "Sync_step_decompress",
            "Sync_step_transfer_from", "Sync_step_download_backup", "Sync_step_upload_file",
            "Sync_step_transfer_to", "Sync_step_reapply_grants", "Sync_restore_backup_into",
            "Sync_database_n_of_n", "Schedule_backing_up_to", "Backup_database_name", "Restore_database_name",
            "Schedule_running_before_script", "Schedule_running_after_script",
        };

        private static readonly string[] PlainKeys =
        {
            "Sync_dump_size", "Sync_decompressed_size", "Sync_moved_in", "Schedule_lines_left_out",
            "Sync_line_source_file", "Sync_line_source", "Sync_line_target", "Sync_line_target_new_file",
            "Schedule_log_connection", "Schedule_log_tool", "Schedule_script_ended_with", "Schedule_removed_old_backup",
            "Sync_tables_replaced_created", "Schedule_approved_plan_updated", "Schedule_test_run_note",
        };

        /// <summary>
        /// Each status text is put into slot {0} of the "Schedule_status_after" sentence, and slot
        /// {1} gets the literal "{0}", which PatternText later turns into a wildcard.
        /// </summary>
        private static readonly (string Key, LogLineKind Kind)[] StatusKeys =
        {
            ("Schedule_status_succeeded", LogLineKind.Success),
            ("Schedule_status_failed", LogLineKind.Error),
            ("Sync_cancelled", LogLineKind.Warning),
            ("Schedule_status_skipped", LogLineKind.Warning),
            ("Schedule_status_interrupted", LogLineKind.Error),
        };

        /// <summary>
        /// Here the outcome text goes into slot {1} of "Sync_header_outcome", and slot {0} stays a
        /// literal "{0}" wildcard.
        /// </summary>
        private static readonly (string Key, LogLineKind Kind)[] OutcomeKeys =
        {
            ("Sync_outcome_done", LogLineKind.Success),
            ("Sync_outcome_failed", LogLineKind.Error),
            ("Sync_outcome_cancelled", LogLineKind.Warning),
        };

        /// <summary>
        /// Matches escaped braces "{{" and "}}" and composite format items with optional alignment
        /// and format, such as {0}, {1,-5} or {2,10:F1}.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{\{|\}\}|\{[0-9]+(?:,\s*-?[0-9]+)?(?::[^}]*)?\}");

        /// <summary>
        /// Groups the localized sentences by kind, then builds one anchored alternation regex per
        /// kind in the order Error, Warning, Success, Progress, Plain. Kind tries them in this list
        /// order.
        /// </summary>
        private static List<(Regex, LogLineKind)> MakePatterns()
        {
            var formats = new Dictionary<LogLineKind, List<string>>();

            void Add(LogLineKind kind, string format)
            {
                // Null formats are dropped, both from Localized and from Format failing on a bad
                // template, so one broken sentence does not spoil its kind's pattern.
                if (format is null)
                {
                    return;
                }

                if (!formats.TryGetValue(kind, out var list))
                {
                    list = new List<string>();
                    formats[kind] = list;
                }

                list.Add(format);
            }

            foreach (var (keys, kind) in new[]
                     {
                         (ErrorKeys, LogLineKind.Error), (WarningKeys, LogLineKind.Warning),
                         (SuccessKeys, LogLineKind.Success), (ProgressKeys, LogLineKind.Progress),
                         (PlainKeys, LogLineKind.Plain),
                     })
            {
                foreach (var key in keys)
                {
                    Add(kind, Localizer.Localized(key));
                }
            }

            foreach (var (key, kind) in StatusKeys)
            {
                // Format returns null when the localized template has a malformed placeholder, and
                // Add then skips that status.
                Add(kind, Format(Localizer.Localized("Schedule_status_after"), Localizer.Localized(key), "{0}"));
            }

            foreach (var (key, kind) in OutcomeKeys)
            {
                Add(kind, Format(Localizer.Localized("Sync_header_outcome"), "{0}", Localizer.Localized(key)));
            }

            var result = new List<(Regex, LogLineKind)>();
            foreach (var kind in new[]
                     {
                         LogLineKind.Error, LogLineKind.Warning, LogLineKind.Success, LogLineKind.Progress,
                         LogLineKind.Plain,
                     })
            {
                // A kind with no sentences joins to "^(?:)$", which only matches an empty string;
                // Kind returns earlier on empty trimmed text, so that pattern never fires.
                var texts = (formats.TryGetValue(kind, out var list) ? list : new List<string>()).Select(PatternText);

                try
                {
                    // Anchors force a whole-line match, and Singleline lets the ".*?" wildcards
                    // span any character, including newlines.
                    result.Add((new Regex($"^(?:{string.Join("|", texts)})$", RegexOptions.Singleline), kind));
                }
                catch (ArgumentException)
                {
                    // If the joined pattern fails to compile, that kind is left out and its lines
                    // fall through to the later checks in Kind.
                    continue;
                }
            }

            return result;
        }

        private static string Format(string format, params object[] arguments)
        {
            try
            {
                // Returns null instead of throwing, so callers can skip a template whose
                // placeholders don't fit the arguments.
                return string.Format(format, arguments);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// From a sentence keeping {0}, {1}, {0:N0} and the like to a pattern matching the
        /// same sentence with any values where those were.
        /// </summary>
        private static string PatternText(string format)
        {
            // Walks the placeholder matches left to right, escaping literal text between them. For
            // example, "Copied {0:N0} of {1} bytes" becomes "Copied\ .*?\ of\ .*?\ bytes".
            var builder = new StringBuilder();
            var position = 0;
            foreach (Match placeholder in Placeholder.Matches(format))
            {
                builder.Append(Regex.Escape(format.Substring(position, placeholder.Index - position)));
                // A doubled brace appears as one brace in formatted text, so it must match a
                // single literal brace rather than a wildcard.
                if (placeholder.Value == "{{")
                {
                    builder.Append(Regex.Escape("{"));
                }
                else if (placeholder.Value == "}}")
                {
                    builder.Append(Regex.Escape("}"));
                }
                else
                {
                    builder.Append(".*?");
                }

                // Moves past the placeholder so the next slice of literal text starts right after
                // it.
                position = placeholder.Index + placeholder.Length;
            }

            // Escapes the tail after the last placeholder; a format with no placeholders is
            // escaped whole.
            builder.Append(Regex.Escape(format.Substring(position)));
            return builder.ToString();
        }

        /// <param name="reasons">
        /// Exact lines and the kind each of them is to get.
        /// </param>
        public LogLineStyler(bool hasHeader = false, IReadOnlyDictionary<string, LogLineKind> reasons = null)
        {
            // With hasHeader, untimed lines at the start are styled as Header until a blank or
            // timed line ends the block.
            isInHeader = hasHeader;
            // Without reasons, an empty ordinal dictionary makes the first check in Kind always
            // miss.
            this.reasons = reasons
                           ?? new Dictionary<string, LogLineKind>(StringComparer.Ordinal);
        }

        public LogStyledLine StyleLine(string line)
        {
            var timeLength = 0;
            // The stamp match includes its trailing space; "[12:03:44] " gives a timeLength of 11.
            var match = Timestamp.Match(line);
            if (match.Success)
            {
                timeLength = match.Length;
            }

            var message = line.Substring(timeLength);
            // Text keeps the whole line, stamp included, while only the part after the stamp is
            // classified.
            return new LogStyledLine(line, timeLength, Kind(message, timeLength > 0));
        }

        /// <summary>
        /// Each line of a whole block of log text, styled the way <see cref="StyleLine"/> styles one.
        /// </summary>
        public List<LogStyledLine> StyleText(string text)
        {
            // CRLF becomes LF before splitting; a lone "\r" is left in place. A trailing newline
            // yields one empty last item, which is removed, so "" gives an empty list and "a\n\n"
            // gives "a" and "".
            var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            var result = new List<LogStyledLine>(lines.Count);
            foreach (var item in lines)
            {
                result.Add(StyleLine(item));
            }

            return result;
        }

        /// <param name="message">A line without its time at the front.</param>
        /// <param name="hasTime">Whether the line had one.</param>
        public LogLineKind Kind(string message, bool hasTime)
        {
            // A reason match wins over everything, ends the header and clears tool carry-over, so
            // the following lines don't inherit an older tool kind.
            if (reasons.TryGetValue(TrimWhitespaces(message), out var reason))
            {
                isInHeader = false;
                toolKind = null;
                return reason;
            }

            if (isInHeader)
            {
                // Only a truly empty message ends the header here; an untimed line of spaces is
                // still styled as Header.
                if (message.Length == 0)
                {
                    isInHeader = false;
                    return LogLineKind.Plain;
                }

                if (!hasTime)
                {
                    return LogLineKind.Header;
                }

                // The first timed line ends the header and is then classified by the checks below.
                isInHeader = false;
            }

            var trimmed = TrimWhitespaces(message);
            // Blank lines are plain and leave toolKind unchanged, so carry-over survives them.
            if (trimmed.Length == 0)
            {
                return LogLineKind.Plain;
            }

            // Lines the tools print themselves.
            if (ToolLine.IsMatch(trimmed))
            {
                var kind = ToolKind(trimmed);

                // A detail or hint line keeps the kind of the tool line before it, unless that was plain tool output.
                var lower = trimmed.ToLowerInvariant();
                // Lowercasing lets "DETAIL:" and "HINT:" match. After "pg_restore: error: ...", a
                // line such as "pg_restore: DETAIL: ..." stays ToolError, even though ToolKind
                // alone would call it Tool.
                if (toolKind is { } previous && previous != LogLineKind.Tool
                    && (lower.Contains(": detail:") || lower.Contains(": hint:")))
                {
                    kind = previous;
                }

                toolKind = kind;
                return kind;
            }

            // Lines starting with "-- " are classified by their words like tool lines, and they
            // set the carry-over kind.
            if (trimmed.StartsWith("-- ", StringComparison.Ordinal))
            {
                var kind = ToolKind(trimmed);
                toolKind = kind;
                return kind;
            }

            // An error line of the MySQL client.
            if (MySQLError.IsMatch(trimmed))
            {
                toolKind = LogLineKind.ToolError;
                return LogLineKind.ToolError;
            }

            // Fetched once per line so that all pattern and byte-count checks below use the same
            // cached set.
            var patterns = Patterns();
            foreach (var (pattern, kind) in patterns.Patterns)
            {
                if (pattern.IsMatch(trimmed))
                {
                    toolKind = null;
                    return kind;
                }
            }

            // A line ending in an ellipsis is a step still going on.
            if (trimmed.EndsWith("...", StringComparison.Ordinal) || trimmed.EndsWith("…", StringComparison.Ordinal))
            {
                toolKind = null;
                return LogLineKind.Progress;
            }

            // A count of bytes moved so far.
            if (patterns.ByteProgress.IsMatch(trimmed))
            {
                toolKind = null;
                return LogLineKind.Plain;
            }

            // Other lines keep the kind of the tool line before them.
            if (toolKind is { } kind2)
            {
                return kind2;
            }

            return LogLineKind.Plain;
        }

        /// <summary>
        /// Substring checks on lowercased text, with error words tried before warning words, so a
        /// line holding both "warning:" and "error:" is ToolError. "[archiver" counts only together
        /// with " failed".
        /// </summary>
        private static LogLineKind ToolKind(string line)
        {
            var lower = line.ToLowerInvariant();
            if (new[] { "error:", "fatal:", "[error]", "panic:", "couldn't execute", "couldn't find",
                    "unknown option", "got error", "aborting because", "error while processing toc" }
                    .Any(word => lower.Contains(word))
                || (lower.Contains("[archiver") && lower.Contains(" failed")))
            {
                return LogLineKind.ToolError;
            }

            if (lower.Contains("warning:") || lower.Contains("[warning]"))
            {
                return LogLineKind.ToolWarning;
            }

            return LogLineKind.Tool;
        }

        /// <summary>
        /// Trims only tabs and Unicode space separators, not "\r" or "\n". It returns the same
        /// string instance when there is nothing to trim.
        /// </summary>
        private static string TrimWhitespaces(string text)
        {
            int start = 0, end = text.Length;
            while (start < end && IsWhitespace(text[start]))
            {
                start++;
            }

            while (end > start && IsWhitespace(text[end - 1]))
            {
                end--;
            }

            return start == 0 && end == text.Length ? text : text.Substring(start, end - start);
        }

        private static bool IsWhitespace(char character)
        {
            // The SpaceSeparator category covers the ordinary space and the no-break space, among
            // others.
            return character == '\t'
                   || char.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.SpaceSeparator;
        }
    }
}
