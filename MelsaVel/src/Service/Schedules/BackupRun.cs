/*
 * BackupRun records one backup run of a schedule: its trigger, scheduled and actual times, final
 * status, failing phase, an untranslated reason with arguments, and the files, temp paths, log and
 * destinations it produced. ToJson and FromJson round-trip a run through Newtonsoft JObjects using
 * ScheduleJson helpers. Optional members are written only when set, and missing ones are read back
 * as defaults. Equality compares the full encodings, while the hash uses only Id. Summary,
 * StatusTitle and Mark turn a run or a status into display text and an icon/brush pair, and the
 * nested File type records each output file with its size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Service.Schedules
{
    // One run: when and why it started, whether it ended and how, and what it left on disk.
    sealed class BackupRun : IEquatable<BackupRun>
    {
        // The reason key translated with its arguments filled in; a translation whose placeholders do not fit is shown bare.
        public static string Localized(string reason, IReadOnlyList<string> arguments)
        {
            var text = Localizer.Localized(reason);
            // The Cast to object[] makes the arguments fill the positional placeholders instead of
            // being passed as one value. string.Format throws FormatException for a malformed
            // format or an index beyond the arguments, so a translated "{1}" with one argument
            // comes back unformatted.
            try { return string.Format(text, arguments.Cast<object>().ToArray()); }
            catch (FormatException) { return text; }
        }
        public string LocalizedReason
        {
            // A null Reason yields null rather than a blank string, so Summary can fall back to
            // StatusTitle.
            get { return Reason != null ? Localized(Reason, ReasonArguments) : null; }
        }
        public static string StatusTitle(BackupRunStatus status)
        {
            switch (status)
            {
                case BackupRunStatus.Running: return Localizer.Localized("Schedule_running");
                case BackupRunStatus.Succeeded: return Localizer.Localized("Schedule_status_succeeded");
                case BackupRunStatus.Failed: return Localizer.Localized("Schedule_status_failed");
                case BackupRunStatus.Cancelled: return Localizer.Localized("Sync_cancelled");
                case BackupRunStatus.Skipped: return Localizer.Localized("Schedule_status_skipped");
                // Interrupted and any value not listed above share this title.
                default: return Localizer.Localized("Schedule_status_interrupted");
            }
        }

        /// <summary>
        /// Each construction draws a new Id; Clone and FromJson overwrite it with the stored one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ScheduleID { get; set; }
        public BackupRunTrigger Trigger { get; set; }
        // The scheduled time this run serves, if any.
        public DateTime? ScheduledFor { get; set; }
        /// <summary>
        /// Defaults to local time at construction, so a new run counts as started when it is
        /// created.
        /// </summary>
        public DateTime StartedAt { get; set; } = DateTime.Now;
        public DateTime? EndedAt { get; set; }
        public BackupRunStatus Status { get; set; }
        public BackupRunPhase? FailedPhase { get; set; }
        // An untranslated reason key; LocalizedReason renders it, with ReasonArguments filling its positional placeholders.
        public string Reason { get; set; }
        public List<string> ReasonArguments { get; set; } = new List<string>();
        // What this run left behind.
        public List<File> Files { get; set; } = new List<File>();
        public List<string> TempPaths { get; set; } = new List<string>();
        // The per-run log file.
        public string LogPath { get; set; }
        // The destinations written on success, which Summary lists.
        public List<string> Synced { get; set; }

        public BackupRun(Guid scheduleID, BackupRunTrigger trigger, DateTime? scheduledFor)
        {
            ScheduleID = scheduleID;
            Trigger = trigger;
            ScheduledFor = scheduledFor;
        }

        public BackupRun Clone()
        {
            // The lists and every File are copied, so changing the clone's collections leaves the
            // original untouched.
            return new BackupRun(ScheduleID, Trigger, ScheduledFor)
            {
                Id = Id, StartedAt = StartedAt, EndedAt = EndedAt, Status = Status, FailedPhase = FailedPhase,
                Reason = Reason, ReasonArguments = ReasonArguments.ToList(), Files = Files.Select(f => f.Clone()).ToList(),
                TempPaths = TempPaths.ToList(), LogPath = LogPath, Synced = Synced == null ? null : Synced.ToList(),
            };
        }

        // Encoded field by field; optional members are written only when set.
        public JObject ToJson()
        {
            // Required members are always written, even as empty arrays, so reading them back
            // gives empty lists rather than null.
            var obj = new JObject
            {
                ["id"] = ScheduleJson.UuidText(Id), ["scheduleID"] = ScheduleJson.UuidText(ScheduleID),
                ["trigger"] = ScheduleJson.Raw(Trigger), ["startedAt"] = ScheduleJson.DateText(StartedAt),
                ["status"] = ScheduleJson.Raw(Status),
                ["reasonArguments"] = new JArray(ReasonArguments),
                ["files"] = new JArray(Files.Select(f => f.ToJson())), ["tempPaths"] = new JArray(TempPaths),
            };
            if (ScheduledFor is DateTime scheduled) obj["scheduledFor"] = ScheduleJson.DateText(scheduled);
            if (EndedAt is DateTime ended) obj["endedAt"] = ScheduleJson.DateText(ended);
            if (FailedPhase is BackupRunPhase phase) obj["failedPhase"] = ScheduleJson.Raw(phase);
            if (Reason != null) obj["reason"] = Reason;
            if (LogPath != null) obj["logPath"] = LogPath;
            // Synced is written only when non-null, which keeps null and an empty list distinct
            // after a round trip; Summary depends on that difference.
            if (Synced != null) obj["synced"] = new JArray(Synced);
            return obj;
        }
        // Null only when the value is not an object. A missing or unreadable member falls back to a default.
        public static BackupRun FromJson(JToken token)
        {
            if (!(token is JObject obj)) return null;
            // A missing scheduleID gets a fresh random Guid, and a missing trigger takes the
            // enum's zero value. A missing startedAt becomes the Unix epoch in local time, and a
            // missing status reads as Failed.
            var v = new BackupRun(ScheduleJson.Uuid(obj, "scheduleID") ?? Guid.NewGuid(),
                ScheduleJson.Enum<BackupRunTrigger>(obj, "trigger").GetValueOrDefault(), ScheduleJson.Date(obj, "scheduledFor"))
            {
                Id = ScheduleJson.Uuid(obj, "id") ?? Guid.NewGuid(),
                StartedAt = ScheduleJson.Date(obj, "startedAt") ?? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(),
                EndedAt = ScheduleJson.Date(obj, "endedAt"),
                Status = ScheduleJson.Enum<BackupRunStatus>(obj, "status") ?? BackupRunStatus.Failed,
                FailedPhase = ScheduleJson.Enum<BackupRunPhase>(obj, "failedPhase"),
                Reason = ScheduleJson.String(obj, "reason"),
                ReasonArguments = ScheduleJson.Strings(obj, "reasonArguments") ?? new List<string>(),
                Files = ScheduleJson.List(obj, "files", File.FromJson) ?? new List<File>(),
                TempPaths = ScheduleJson.Strings(obj, "tempPaths") ?? new List<string>(),
                LogPath = ScheduleJson.String(obj, "logPath"),
                Synced = ScheduleJson.Strings(obj, "synced"),
            };
            return v;
        }
        public bool Equals(BackupRun other)
        {
            // Both runs are re-encoded on every call, so every serialized field must match,
            // including list order.
            return other != null && JToken.DeepEquals(ToJson(), other.ToJson());
        }
        public override bool Equals(object obj) { return Equals(obj as BackupRun); }
        /// <summary>
        /// Hashing only Id stays consistent with Equals, because equal encodings imply equal Ids.
        /// </summary>
        public override int GetHashCode() { return Id.GetHashCode(); }

        public long TotalSize
        {
            // An empty Files list sums to 0.
            get { return Files.Sum(f => f.Size); }
        }

        // A success lists its destinations when it has them, else its file count and size; anything else shows its reason or status.
        public string Summary
        {
            get
            {
                // The test is for null, not emptiness. An empty Synced list still takes this
                // branch and formats an empty destination list.
                if (Status == BackupRunStatus.Succeeded && Synced is List<string> synced)
                    return string.Format(Localizer.Localized("Schedule_synced_list"), string.Join(", ", synced));
                // Reached only when Synced is null; shows the file count and the formatted
                // TotalSize.
                if (Status == BackupRunStatus.Succeeded)
                    return string.Format(Localizer.Localized("Schedule_files_size"),
                        Files.Count.ToString(CultureInfo.CurrentCulture), BackupRunner.Size(TotalSize));
                // Failures, cancellations and the other non-success statuses show the translated
                // reason when there is one, else the status title.
                return LocalizedReason ?? StatusTitle(Status);
            }
        }

        // The symbol and brush key shown beside a run of this status.
        public static (string Symbol, string Brush) Mark(BackupRunStatus status)
        {
            switch (status)
            {
                case BackupRunStatus.Succeeded: return ("checkmark.circle.fill", "LegacySuccessAccentBrush");
                case BackupRunStatus.Failed:
                // Failed and Interrupted share the error mark.
                case BackupRunStatus.Interrupted: return ("xmark.circle.fill", "LegacyErrorAccentBrush");
                case BackupRunStatus.Running: return ("arrow.triangle.2.circlepath", "ConnectionTreeDropIndicatorBrush");
                case BackupRunStatus.Cancelled: return ("minus.circle.fill", "SecondaryTextBrush");
                // Skipped and any unlisted status get the warning triangle.
                default: return ("exclamationmark.triangle.fill", "NoticeWarningColorBrush");
            }
        }

        // One file the run produced and TotalSize counts.
        internal sealed class File : IEquatable<File>
        {
            /// <summary>
            /// Empty-string defaults keep Database and Path non-null for a File built outside the
            /// constructor.
            /// </summary>
            public string Database { get; set; } = "";
            public string Path { get; set; } = "";
            public long Size { get; set; }

            public File(string database, string path, long size) { Database = database; Path = path; Size = size; }
            public File Clone() { return new File(Database, Path, Size); }
            public JObject ToJson() { return new JObject { ["database"] = Database, ["path"] = Path, ["size"] = Size }; }
            public static File FromJson(JToken token)
            {
                // All three members must be present with readable types, with size read as a long
                // integer; otherwise the entry yields null.
                return token is JObject obj && ScheduleJson.String(obj, "database") is string database
                    && ScheduleJson.String(obj, "path") is string path && ScheduleJson.Integer(obj, "size") is long size
                    ? new File(database, path, size) : null;
            }
            /// <summary>
            /// Equality needs all three fields to match. The hash below uses only Path, which stays
            /// consistent because equal files have equal paths.
            /// </summary>
            public bool Equals(File other) { return other != null && Database == other.Database && Path == other.Path && Size == other.Size; }
            public override bool Equals(object obj) { return Equals(obj as File); }
            public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Path); }
        }
    }
}
