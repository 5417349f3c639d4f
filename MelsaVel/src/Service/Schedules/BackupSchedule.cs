using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Service.Schedules
{
    internal sealed class BackupSchedule : IEquatable<BackupSchedule>
    {
        /// <summary>
        /// Each new instance gets a fresh Guid, and FromJson draws another one when the stored "id"
        /// is absent.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Passed through ScheduleTime.WholeSeconds; Duplicate stamps its copy the same way.
        /// </summary>
        public DateTime CreatedAt { get; set; } = ScheduleTime.WholeSeconds(DateTime.Now);
        public BackupRecurrence Recurrence { get; set; } = new BackupRecurrence();

        // The content.
        public BackupConnectionRef? Connection { get; set; }
        /// <summary>
        /// Both the backup and the sync fingerprint list these names in order, so reordering them
        /// changes the fingerprint material.
        /// </summary>
        public List<string> Databases { get; set; } = new List<string>();
        public string? ToolTitle { get; set; }
        public string? ServerVersion { get; set; }
        public List<string> Options { get; set; } = new List<string>();
        public bool Gzip { get; set; }

        // Where the files go, what they are called, and what runs around a run.
        public string FolderPath { get; set; } = "";
        /// <summary>
        /// DefaultNamePattern builds a new list on every read, so instances that take the default
        /// never share one list.
        /// </summary>
        public List<string> NamePattern { get; set; } = DefaultNamePattern;
        /// <summary>
        /// FromJson keeps only positive counts: a stored 0 or -2 becomes null, and 5 stays 5.
        /// </summary>
        public int? KeepLast { get; set; }
        public BackupScriptHook Before { get; set; } = new BackupScriptHook();
        public BackupScriptHook After { get; set; } = new BackupScriptHook();

        // What happens about missed schedules is with the schedule too.
        public bool CatchUpMissed { get; set; } = true;
        public bool NotifyOnSuccess { get; set; }
        public string? ApprovedFingerprint { get; set; }
        /// <summary>
        /// Due compares each occurrence with this value, and PassOverPastOccurrences moves it
        /// forward.
        /// </summary>
        public DateTime? LastOccurrence { get; set; }

        // The optional source folder is part of the source. The optional target is part of the
        // target; Databases are the scope on both sides.
        public SyncScheduleFolder? SourceFolder { get; set; }
        public SyncScheduleTarget? Target { get; set; }
        public Dictionary<string, SyncScheduleScope> Scopes { get; set; } = new Dictionary<string, SyncScheduleScope>();
        public Dictionary<string, Sync.SyncDumpOptions> DumpOptions { get; set; } = new Dictionary<string, Sync.SyncDumpOptions>();
        /// <summary>
        /// Null and an empty list are stored differently: null leaves out "approvedPlan", while an
        /// empty list is written as [].
        /// </summary>
        public List<SyncPairShape>? ApprovedPlan { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public Dictionary<string, SyncRestoredFile> RestoredFiles { get; set; } = new Dictionary<string, SyncRestoredFile>();
        public List<string> MadeDatabases { get; set; } = new List<string>();
        public Dictionary<string, string> ApprovedParts { get; set; } = new Dictionary<string, string>();
        public SyncApprovalWithdrawal? ApprovalWithdrawn { get; set; }

        // It shares nothing with the original: a copy owns its own content.
        public BackupSchedule Clone() => new BackupSchedule
        {
            Id = Id,
            Name = Name,
            IsEnabled = IsEnabled,
            CreatedAt = CreatedAt,
            Recurrence = Recurrence.Clone(),
            Connection = Connection?.Clone(),
            Databases = Databases.ToList(),
            ToolTitle = ToolTitle,
            ServerVersion = ServerVersion,
            Options = Options.ToList(),
            Gzip = Gzip,
            FolderPath = FolderPath,
            NamePattern = NamePattern.ToList(),
            KeepLast = KeepLast,
            Before = Before.Clone(),
            After = After.Clone(),
            CatchUpMissed = CatchUpMissed,
            NotifyOnSuccess = NotifyOnSuccess,
            ApprovedFingerprint = ApprovedFingerprint,
            LastOccurrence = LastOccurrence,
            SourceFolder = SourceFolder?.Clone(),
            Target = Target?.Clone(),
            Scopes = Scopes.ToDictionary(entry => entry.Key, entry => entry.Value.Clone(), StringComparer.Ordinal),
            DumpOptions = DumpOptions.ToDictionary(entry => entry.Key, entry => entry.Value.Clone(), StringComparer.Ordinal),
            ApprovedPlan = ApprovedPlan?.Select(shape => shape.Clone()).ToList(),
            ApprovedAt = ApprovedAt,
            RestoredFiles = RestoredFiles.ToDictionary(entry => entry.Key, entry => entry.Value.Clone(), StringComparer.Ordinal),
            MadeDatabases = MadeDatabases.ToList(),
            ApprovedParts = new Dictionary<string, string>(ApprovedParts, StringComparer.Ordinal),
            ApprovalWithdrawn = ApprovalWithdrawn?.Clone(),
        };

        // The same structure in every way that counts is the same schedule. Key order is not.
        public Newtonsoft.Json.Linq.JObject ToJson()
        {
            // Keys with a value are always written, even as empty arrays or objects; approvedParts
            // is sorted by ordinal key, so its order does not follow insertion.
            var json = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = ScheduleJson.UuidText(Id),
                ["name"] = Name,
                ["isEnabled"] = IsEnabled,
                ["createdAt"] = ScheduleJson.DateText(CreatedAt),
                ["recurrence"] = Recurrence.ToJson(),
                ["databases"] = new Newtonsoft.Json.Linq.JArray(Databases),
                ["options"] = new Newtonsoft.Json.Linq.JArray(Options),
                ["gzip"] = Gzip,
                ["folderPath"] = FolderPath,
                ["namePattern"] = new Newtonsoft.Json.Linq.JArray(NamePattern),
                ["before"] = Before.ToJson(),
                ["after"] = After.ToJson(),
                ["catchUpMissed"] = CatchUpMissed,
                ["notifyOnSuccess"] = NotifyOnSuccess,
                ["scopes"] = new Newtonsoft.Json.Linq.JObject(Scopes.Select(entry => new Newtonsoft.Json.Linq.JProperty(entry.Key, entry.Value.ToJson()))),
                ["dumpOptions"] = new Newtonsoft.Json.Linq.JObject(DumpOptions.Select(entry => new Newtonsoft.Json.Linq.JProperty(entry.Key, Newtonsoft.Json.Linq.JObject.FromObject(entry.Value)))),
                ["restoredFiles"] = new Newtonsoft.Json.Linq.JObject(RestoredFiles.Select(entry => new Newtonsoft.Json.Linq.JProperty(entry.Key, entry.Value.ToJson()))),
                ["madeDatabases"] = new Newtonsoft.Json.Linq.JArray(MadeDatabases),
                ["approvedParts"] = new Newtonsoft.Json.Linq.JObject(ApprovedParts.OrderBy(entry => entry.Key, StringComparer.Ordinal).Select(entry => new Newtonsoft.Json.Linq.JProperty(entry.Key, entry.Value))),
            };
            // Nullable members are left out of the JSON when they are null, and FromJson then
            // reads the missing key back as null.
            if (Connection != null)
                json["connection"] = Connection.ToJson();
            if (ToolTitle != null)
                json["toolTitle"] = ToolTitle;
            if (ServerVersion != null)
                json["serverVersion"] = ServerVersion;
            if (KeepLast is int keep)
                json["keepLast"] = keep;
            if (ApprovedFingerprint != null)
                json["approvedFingerprint"] = ApprovedFingerprint;
            if (LastOccurrence is DateTime last)
                json["lastOccurrence"] = ScheduleJson.DateText(last);
            if (SourceFolder != null)
                json["sourceFolder"] = SourceFolder.ToJson();
            if (Target != null)
                json["target"] = Target.ToJson();
            if (ApprovedPlan != null)
                json["approvedPlan"] = new Newtonsoft.Json.Linq.JArray(ApprovedPlan.Select(shape => shape.ToJson()));
            if (ApprovedAt is DateTime approved)
                json["approvedAt"] = ScheduleJson.DateText(approved);
            if (ApprovalWithdrawn != null)
                json["approvalWithdrawn"] = ApprovalWithdrawn.ToJson();
            return json;
        }

        /// <summary>
        /// Missing or unreadable keys fall back to the same defaults the property initializers use,
        /// with CatchUpMissed defaulting to true.
        /// </summary>
        public static BackupSchedule? FromJson(Newtonsoft.Json.Linq.JToken token)
        {
            // Any token that is not an object, including a JSON null, produces no schedule rather
            // than an exception.
            if (!(token is Newtonsoft.Json.Linq.JObject json))
                return null;
            return new BackupSchedule
            {
                Id = ScheduleJson.Uuid(json, "id") ?? Guid.NewGuid(),
                Name = ScheduleJson.String(json, "name") ?? "",
                IsEnabled = ScheduleJson.Bool(json, "isEnabled") ?? false,
                CreatedAt = ScheduleJson.Date(json, "createdAt") ?? DateTime.Now,
                Recurrence = BackupRecurrence.FromJson(ScheduleJson.Object(json, "recurrence")) ?? new BackupRecurrence(),
                Connection = BackupConnectionRef.FromJson(ScheduleJson.Object(json, "connection")),
                Databases = ScheduleJson.Strings(json, "databases") ?? new List<string>(),
                ToolTitle = ScheduleJson.String(json, "toolTitle"),
                ServerVersion = ScheduleJson.String(json, "serverVersion"),
                Options = ScheduleJson.Strings(json, "options") ?? new List<string>(),
                Gzip = ScheduleJson.Bool(json, "gzip") ?? false,
                FolderPath = ScheduleJson.String(json, "folderPath") ?? "",
                NamePattern = ScheduleJson.Strings(json, "namePattern") ?? DefaultNamePattern,
                KeepLast = ScheduleJson.Int(json, "keepLast") is int keep && keep > 0 ? keep : (int?)null,
                Before = BackupScriptHook.FromJson(ScheduleJson.Object(json, "before")) ?? new BackupScriptHook(),
                After = BackupScriptHook.FromJson(ScheduleJson.Object(json, "after")) ?? new BackupScriptHook(),
                CatchUpMissed = ScheduleJson.Bool(json, "catchUpMissed") ?? true,
                NotifyOnSuccess = ScheduleJson.Bool(json, "notifyOnSuccess") ?? false,
                ApprovedFingerprint = ScheduleJson.String(json, "approvedFingerprint"),
                LastOccurrence = ScheduleJson.Date(json, "lastOccurrence"),
                SourceFolder = SyncScheduleFolder.FromJson(ScheduleJson.Object(json, "sourceFolder")),
                Target = SyncScheduleTarget.FromJson(ScheduleJson.Object(json, "target")),
                Scopes = ScheduleJson.Map(json, "scopes", SyncScheduleScope.FromJson) ?? new Dictionary<string, SyncScheduleScope>(),
                DumpOptions = ScheduleJson.Map(json, "dumpOptions", ScheduleJson.DumpOptions) ?? new Dictionary<string, Sync.SyncDumpOptions>(),
                ApprovedPlan = ScheduleJson.List(json, "approvedPlan", SyncPairShape.FromJson),
                RestoredFiles = ScheduleJson.Map(json, "restoredFiles", SyncRestoredFile.FromJson) ?? new Dictionary<string, SyncRestoredFile>(),
                MadeDatabases = ScheduleJson.Strings(json, "madeDatabases") ?? new List<string>(),
                ApprovedAt = ScheduleJson.Date(json, "approvedAt"),
                ApprovedParts = ScheduleJson.Map(json, "approvedParts", ScheduleJson.String) ?? new Dictionary<string, string>(),
                ApprovalWithdrawn = SyncApprovalWithdrawal.FromJson(ScheduleJson.Object(json, "approvalWithdrawn")),
            };
        }

        // An equality has to agree with the hash: two JObjects that the serializer reads the same
        // way are the same schedule, whatever their key order.
        public bool Equals(BackupSchedule? other) => other != null && Newtonsoft.Json.Linq.JToken.DeepEquals(ToJson(), other.ToJson());
        /// <summary>
        /// Falls back to the typed Equals, so a non-schedule argument or null compares as unequal.
        /// </summary>
        public override bool Equals(object? obj) => Equals(obj as BackupSchedule);
        /// <summary>
        /// Equal schedules produce equal JSON, and that JSON includes "id", so they always share an
        /// Id and this hash; schedules that share an Id but differ elsewhere only collide.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();
        /// <summary>
        /// Two nulls are equal; otherwise the check defers to the JSON comparison.
        /// </summary>
        public static bool operator ==(BackupSchedule? lhs, BackupSchedule? rhs) => lhs is null ? rhs is null : lhs.Equals(rhs);
        public static bool operator !=(BackupSchedule? lhs, BackupSchedule? rhs) => !(lhs == rhs);

        // The one time this schedule is supposed to run, once it is due. Only the most recent
        // occurrence counts; what came before it is passed over.
        public BackupDue Due(DateTime now, TimeZoneInfo? zone = null)
        {
            // Occurrences and LastOccurrence are compared in UTC so local clock shifts do not move
            // them.
            var utc = ScheduleTime.Utc(now);
            // Disabled schedules, invalid recurrences and a recurrence that has never fired before
            // now all return None.
            if (!IsEnabled || !Recurrence.IsValid || !(Recurrence.PreviousFireUtc(utc, zone ?? TimeZoneInfo.Local) is DateTime occurrence))
                return BackupDue.None;
            // An occurrence that is less than a second after the recorded one, or earlier than it,
            // counts as already handled; for example, a recorded 09:00:00 against an occurrence at
            // 09:00:00 gives 0 and returns None.
            if (LastOccurrence is DateTime last && (occurrence - ScheduleTime.Utc(last)).TotalSeconds < 1)
                return BackupDue.None;
            // The UTC occurrence is handed back in local time.
            var local = occurrence.ToLocalTime();
            // With an occurrence at 09:00 UTC, a call at 09:14 is 840 s late, within OnTimeWindow,
            // and counts as OnTime; a call at 09:20 is 1200 s late.
            if ((utc - occurrence).TotalSeconds <= OnTimeWindow)
                return new BackupDue(BackupDueKind.OnTime, local);
            // A late occurrence is Missed when catch-up is on and Skipped when it is off; either
            // way it is the most recent one.
            return new BackupDue(CatchUpMissed ? BackupDueKind.Missed : BackupDueKind.Skipped, local);
        }

        // When the application starts, occurrences that already passed are not runs not yet done;
        // nothing fires because of them.
        public void PassOverPastOccurrences(DateTime now, TimeZoneInfo? zone = null)
        {
            // When the recurrence has no earlier fire time, the previously recorded occurrence is
            // kept.
            LastOccurrence = Recurrence.PreviousFire(now, zone) ?? LastOccurrence;
        }

        /// <summary>
        /// Returns null for a disabled schedule or an invalid recurrence, so callers show no next
        /// run.
        /// </summary>
        public DateTime? NextRun(DateTime after, TimeZoneInfo? zone = null)
        {
            if (!IsEnabled || !Recurrence.IsValid)
                return null;
            return Recurrence.NextFire(after, zone);
        }

        // A duplicate starts disabled, forgets its occurrences and shares nothing with the
        // original.
        public BackupSchedule Duplicate(string name)
        {
            // The copy keeps the content, recurrence, hooks and scopes from Clone; the lines below
            // reset identity, approval state and run history.
            var copy = Clone();
            // A new Id is needed because GetHashCode and the JSON "id" both depend on it.
            copy.Id = Guid.NewGuid();
            copy.Name = name;
            copy.IsEnabled = false;
            copy.CreatedAt = ScheduleTime.WholeSeconds(DateTime.Now);
            // Approval fields and RestoredFiles/MadeDatabases are cleared so the copy carries no
            // approval or record of earlier syncs.
            copy.ApprovedFingerprint = null;
            copy.ApprovedPlan = null;
            copy.ApprovedAt = null;
            copy.ApprovedParts = new Dictionary<string, string>();
            copy.ApprovalWithdrawn = null;
            copy.RestoredFiles = new Dictionary<string, SyncRestoredFile>();
            copy.MadeDatabases = new List<string>();
            copy.LastOccurrence = null;
            return copy;
        }

        // What the schedule runs, where it runs and the scripts around it go into the
        // fingerprint. The name is not in it.
        public string FingerprintMaterial(string endpoint)
        {
            // The connection is written as SourceID/ConnectionID, or "" without one. Name,
            // recurrence, Gzip and KeepLast are not part of the material, so changing them leaves
            // it unchanged.
            var parts = new List<string>
            {
                Connection != null ? Connection.SourceID + "/" + Connection.ConnectionID : "",
                endpoint,
                string.Join("\u0001", Databases),
                string.Join("\u0001", Options),
                ToolTitle ?? "",
                FolderPath,
                Before.Script,
                After.Script,
                ScheduleJson.Raw(After.When),
            };
            return string.Join("\0", parts);
        }

        /// <summary>
        /// The usual per-name limit of common file systems, counted in bytes by SanitizeFileName.
        /// </summary>
        public const int MaxFileNameBytes = 255;

        // The length limit is counted in UTF-8 bytes.
        public static string SanitizeFileName(string name, int reserve = 0)
        {
            // The loop walks chars but treats a valid surrogate pair as one character, so it never
            // splits an astral code point.
            var builder = new StringBuilder(name.Length);
            for (var index = 0; index < name.Length; index++)
            {
                // The string overload reads the category of a full surrogate pair rather than of
                // half of it.
                var unicode = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(name, index);
                var pair = char.IsHighSurrogate(name[index]) && index + 1 < name.Length && char.IsLowSurrogate(name[index + 1]);
                // Control and format characters, the line and paragraph separators, and path,
                // shell and wildcard characters are each replaced by one '_'.
                if (unicode == System.Globalization.UnicodeCategory.Control
                    || unicode == System.Globalization.UnicodeCategory.Format
                    || name[index] == '\u2028' || name[index] == '\u2029'
                    || "/:\\$`\"%*?<>|".IndexOf(name[index]) >= 0)
                {
                    // A replaced surrogate pair becomes a single '_', because the index skip below
                    // still consumes both halves.
                    builder.Append('_');
                }
                else
                {
                    builder.Append(name[index]);
                    if (pair)
                        builder.Append(name[index + 1]);
                }
                // Moves past the low surrogate that was already handled with its high surrogate.
                if (pair)
                    index++;
            }

            // For example, "../a:b" becomes ".._a_b" above, and the leading-dot loop below turns
            // it into "_a_b".
            var result = TrimWhitespace(builder.ToString());
            // Leading dots are removed so the name cannot start with a dot.
            while (result.StartsWith(".", StringComparison.Ordinal))
                result = result.Substring(1);
            // A name left empty by replacing and trimming falls back to "backup".
            if (result.Length == 0)
                result = "backup";

            // The room kept for suffixes comes off 255 bytes, but never below 16 bytes: reserve 20
            // gives 235, reserve 300 gives 16.
            var limit = Math.Max(16, MaxFileNameBytes - reserve);
            while (Encoding.UTF8.GetByteCount(result) > limit)
            {
                var text = new System.Globalization.StringInfo(result);
                // Whole text elements are dropped from the end, so combining marks and pairs stay
                // intact; a single element that is still too long leaves an empty string.
                result = text.LengthInTextElements <= 1 ? "" : text.SubstringByTextElements(0, text.LengthInTextElements - 1);
            }
            return result;
        }

        // Trims horizontal tabs and space separators at both ends.
        private static string TrimWhitespace(string text)
        {
            // Tabs and the Zs category, which includes the ordinary and no-break space, count as
            // space; line breaks are already '_' by this point.
            bool IsSpace(char character) => character == '\t' || System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.SpaceSeparator;
            var start = 0; var end = text.Length;
            while (start < end && IsSpace(text[start])) start++;
            while (end > start && IsSpace(text[end - 1])) end--;
            return text.Substring(start, end - start);
        }

        // {name}.ext, then {name}-2.ext, {name}-3.ext: never a file that is already there.
        public static string UniqueFileName(string @base, string fileExtension, string folder, Func<string, bool> exists)
        {
            // Returns only the file name; the folder is joined in only for the exists check.
            var candidate = @base + fileExtension;
            if (!exists(System.IO.Path.Combine(folder, candidate)))
                return candidate;
            // There is no upper bound: with "db.sql" and "db-2.sql" taken, the result is
            // "db-3.sql", and the loop keeps going while exists says yes.
            for (var number = 2; ; number++)
            {
                candidate = @base + "-" + number + fileExtension;
                if (!exists(System.IO.Path.Combine(folder, candidate)))
                    return candidate;
            }
        }

        /// <summary>
        /// For MySQL the options are not read; only gzip decides the kind.
        /// </summary>
        public static BackupOutputKind OutputKind(bool postgreSQL, IEnumerable<string> options, bool gzip)
        {
            if (!postgreSQL)
                return gzip ? BackupOutputKind.MySQLGzip : BackupOutputKind.MySQL;
            // pg_dump writes plain format unless told otherwise, so "p" is the starting value.
            var format = "p";
            // Each option string may hold several shell words, so the options are split before
            // scanning.
            var tokens = options.SelectMany(ShellWords.Split).ToList();
            for (var index = 0; index < tokens.Count; index++)
            {
                var token = tokens[index];
                // The loop does not stop at the first match, so the last format given wins, in any
                // of the spellings --format=x, -Fx, -F x or --format x.
                if (token.StartsWith("--format=", StringComparison.Ordinal))
                    format = token.Substring("--format=".Length);
                else if (token.StartsWith("-F", StringComparison.Ordinal) && token.Length > 2)
                    format = token.Substring(2);
                else if (token == "-F" || token == "--format")
                {
                    if (index + 1 < tokens.Count)
                        format = tokens[index + 1];
                }
            }
            // Only the first letter counts, in any case: "custom" and "C" give Custom, "Tar" gives
            // Tar, and anything else, including "directory" or an empty value, gives Plain.
            switch (format.Length > 0 ? char.ToLowerInvariant(format[0]) : '\0')
            {
                case 'c': return BackupOutputKind.PostgreSQLCustom;
                case 't': return BackupOutputKind.PostgreSQLTar;
                default: return BackupOutputKind.PostgreSQLPlain;
            }
        }

        /// <summary>
        /// Both plain PostgreSQL and uncompressed MySQL dumps get ".sql".
        /// </summary>
        public static string FileExtension(BackupOutputKind kind)
        {
            switch (kind)
            {
                case BackupOutputKind.PostgreSQLCustom: return ".dump";
                case BackupOutputKind.PostgreSQLTar: return ".tar";
                case BackupOutputKind.MySQLGzip: return ".sql.gz";
                default: return ".sql";
            }
        }

        // The first option that would write somewhere other than the backup file, if any.
        public static string? UnsupportedOption(IEnumerable<string> options, bool postgreSQL)
        {
            bool IsDirectory(string format) => format == "d" || format == "directory";
            // Options are split into shell words as in OutputKind, so the index-plus-one lookahead
            // sees a flag's separate value.
            var tokens = options.SelectMany(ShellWords.Split).ToList();
            for (var index = 0; index < tokens.Count; index++)
            {
                var token = tokens[index];
                // The value after a flag and the value after '=' are lowercased, so "--format=D"
                // and "--format Directory" are both caught.
                var next = index + 1 < tokens.Count ? tokens[index + 1].ToLowerInvariant() : "";
                var split = token.Split(new[] { '=' }, 2);
                var flag = split[0];
                var inline = split.Length > 1 ? split[1].ToLowerInvariant() : "";
                if (postgreSQL)
                {
                    // Prefix matches on -f and -j also catch attached values such as "-fout.sql"
                    // or "-j4".
                    if (flag == "--file" || flag == "--jobs" || token.StartsWith("-f", StringComparison.Ordinal) || token.StartsWith("-j", StringComparison.Ordinal))
                        return token;
                    if (flag == "--format" && (split.Length > 1 ? IsDirectory(inline) : IsDirectory(next)))
                        return token;
                    // The short -F forms are compared exactly as written, not lowercased.
                    if (token == "-Fd" || token == "-Fdirectory" || (token == "-F" && IsDirectory(next)))
                        return token;
                }
                else
                {
                    // For MySQL, result files and --tab output are rejected, with or without an
                    // attached value.
                    if (flag == "--result-file" || flag == "--tab" || token.StartsWith("-r", StringComparison.Ordinal) || token.StartsWith("-T", StringComparison.Ordinal))
                        return token;
                }
            }
            // No option writes outside the backup file.
            return null;
        }

        /// <summary>
        /// A target or a source folder alone is enough to make this a sync.
        /// </summary>
        public bool IsSync => Target != null || SourceFolder != null;

        // Both sides, their scope and what happens on the target go into a sync's fingerprint.
        public string SyncFingerprintMaterial(string sourceEndpoint, string targetEndpoint)
        {
            // Scopes and dump options go in as encoded JSON text.
            string Text(Newtonsoft.Json.Linq.JToken value) => ScheduleJson.Encode(value, false);
            var target = Target;
            // The leading "sync" part keeps this material distinct from FingerprintMaterial, whose
            // first part is either "" or contains '/'.
            var parts = new List<string>
            {
                "sync",
                Connection != null ? Connection.SourceID + "/" + Connection.ConnectionID : "",
                sourceEndpoint,
                SourceFolder != null ? Text(SourceFolder.ToJson()) : "",
                string.Join("\u0001", Databases),
                Text(new Newtonsoft.Json.Linq.JObject(Scopes.Select(entry => new Newtonsoft.Json.Linq.JProperty(entry.Key, entry.Value.ToJson())))),
                target != null ? target.Connection.SourceID + "/" + target.Connection.ConnectionID : "",
                targetEndpoint,
                target?.Database ?? "",
                target == null ? "" : (target.CreatesMissing ? "true" : "false") + "|" + (target.BacksUpFirst ? "true" : "false") + "|" + target.KeepBackups?.ToString(),
                Text(new Newtonsoft.Json.Linq.JObject(DumpOptions.Select(entry => new Newtonsoft.Json.Linq.JProperty(entry.Key, Newtonsoft.Json.Linq.JObject.FromObject(entry.Value))))),
            };
            // Target flags appear as, for example, "true|false|3", or "true|false|" when
            // KeepBackups is null.
            return string.Join("\0", parts);
        }

        /// <summary>
        /// Builds the label from the source and destination names and places them into the
        /// localized "Schedule_route" format.
        /// </summary>
        public string RouteText
        {
            get
            {
                // A source folder takes precedence over the connection; with exactly one database,
                // the database label is used instead of the connection name.
                var source = "";
                if (SourceFolder != null)
                    source = LastPathComponent(SourceFolder.Path);
                else if (Connection != null)
                    source = Databases.Count == 1 ? Sync.SyncLabel.Database(Databases[0], Connection.NameSnapshot) : Connection.NameSnapshot;

                // A target takes precedence over FolderPath; when both are missing, the
                // destination is "".
                var destination = "";
                if (Target != null)
                    destination = Target.Database != null ? Sync.SyncLabel.Database(Target.Database, Target.Connection.NameSnapshot) : Target.Connection.NameSnapshot;
                else if (FolderPath.Length > 0)
                    destination = LastPathComponent(FolderPath);

                return string.Format(Localizer.Localized("Schedule_route"), source, destination);
            }
        }

        /// <summary>
        /// "C:\\Backups\\" gives "Backups"; a path made only of separators, such as "/", is
        /// returned unchanged.
        /// </summary>
        internal static string LastPathComponent(string path)
        {
            // Trailing separators are removed first, because GetFileName returns "" for a path
            // that ends in one.
            var trimmed = path.TrimEnd('\\', '/');
            return trimmed.Length != 0 ? System.IO.Path.GetFileName(trimmed) : path;
        }

        /// <summary>
        /// The pattern is a list of pieces in order, and every read returns a new list.
        /// </summary>
        public static List<string> DefaultNamePattern => new List<string> { "connection name", "_", "database name", "_", "year", "-", "month", "-", "day", "_", "hour", "minute", "second" };

        /// <summary>
        /// 15 × 60 = 900 seconds: how late Due still reports an occurrence as OnTime.
        /// </summary>
        public const double OnTimeWindow = 15 * 60;
    }
}
