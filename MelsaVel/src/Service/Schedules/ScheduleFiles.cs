using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Service.Schedules
{
    /// <summary>What loading a schedules file gave: nothing there, the file, or a file that could not be read (moved aside when that worked).</summary>
    internal sealed class ScheduleFileLoadResult<T> where T : class
    {
        private ScheduleFileLoadResult(ScheduleFileLoadKind kind, T file, bool isReadOnly, string movedTo)
        {
            Kind = kind;
            File = file;
            IsReadOnly = isReadOnly;
            MovedTo = movedTo;
        }

        public ScheduleFileLoadKind Kind { get; }

        public T File { get; }

        /// <summary>True when a newer version wrote the file, so this one must not write over it.</summary>
        public bool IsReadOnly { get; }

        /// <summary>Where an unreadable file was moved; null when it could not be moved.</summary>
        public string MovedTo { get; }

        public static ScheduleFileLoadResult<T> Missing() => new(ScheduleFileLoadKind.Missing, null, false, null);

        public static ScheduleFileLoadResult<T> Loaded(T file, bool isReadOnly) => new(ScheduleFileLoadKind.Loaded, file, isReadOnly, null);

        public static ScheduleFileLoadResult<T> Unreadable(string movedTo) => new(ScheduleFileLoadKind.Unreadable, null, false, movedTo);
    }

    /// <summary>Schedules.json: the backup schedules and the version that wrote them.</summary>
    internal sealed class BackupScheduleFile
    {
        /// <summary>The version this app writes.</summary>
        public const int CurrentVersion = 1;

        public BackupScheduleFile(List<BackupSchedule> schedules)
        {
            Schedules = schedules;
        }

        public int Version { get; set; } = CurrentVersion;

        public List<BackupSchedule> Schedules { get; set; }

        public JObject ToJson() => new JObject
        {
            ["version"] = Version,
            ["schedules"] = new JArray(Schedules.Select(schedule => schedule.ToJson())),
        };

        /// <summary>A file that names no version reads as version 1; unreadable schedules are left out.</summary>
        public static BackupScheduleFile FromJson(JToken token)
        {
            if (!(token is JObject root)) return null;
            return new BackupScheduleFile(ScheduleJson.TolerantList(ScheduleJson.Array(root, "schedules"), BackupSchedule.FromJson))
            {
                Version = ScheduleJson.Int(root, "version") ?? CurrentVersion,
            };
        }

        /// <summary>No file reads as missing; a file that does not parse is moved aside; one from a newer version is read-only.</summary>
        public static ScheduleFileLoadResult<BackupScheduleFile> Load(string path)
        {
            if (!System.IO.File.Exists(path)) return ScheduleFileLoadResult<BackupScheduleFile>.Missing();
            var file = FromJson(ScheduleJson.ReadFile(path));
            return file != null
                ? ScheduleFileLoadResult<BackupScheduleFile>.Loaded(file, file.Version > CurrentVersion)
                : ScheduleFileLoadResult<BackupScheduleFile>.Unreadable(MoveAside(path));
        }

        /// <summary>Renames an unreadable file so a new one can be written; the new path, or null when it could not be moved.</summary>
        public static string MoveAside(string path)
        {
            var aside = path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                System.IO.File.Move(path, aside);
                return aside;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Writes the JSON to a temporary file beside the path and then puts it in place, so a reader never sees half a file.</summary>
        public static void Write(JToken json, string path)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.File.WriteAllText(temporary, ScheduleJson.Encode(json, true), new UTF8Encoding(false));
                System.IO.File.Move(temporary, path, true);
            }
            finally
            {
                if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary);
            }
        }
    }

    /// <summary>Where a sync schedule copies to: a connection, one database or the same names, and what it does first.</summary>
    internal sealed class SyncScheduleTarget
    {
        public SyncScheduleTarget(BackupConnectionRef connection, string database = null)
        {
            Connection = connection;
            Database = database;
        }

        public BackupConnectionRef Connection { get; set; }

        /// <summary>The one target database; null when each source goes into the database of its own name.</summary>
        public string Database { get; set; }

        /// <summary>Whether a target database that is not there is created.</summary>
        public bool CreatesMissing { get; set; }

        /// <summary>Whether the target is backed up before it is replaced.</summary>
        public bool BacksUpFirst { get; set; } = true;

        /// <summary>How many of those backups are kept; null keeps all.</summary>
        public int? KeepBackups { get; set; }

        public SyncScheduleTarget Clone() => new SyncScheduleTarget(Connection?.Clone(), Database)
        {
            CreatesMissing = CreatesMissing,
            BacksUpFirst = BacksUpFirst,
            KeepBackups = KeepBackups,
        };

        public JObject ToJson()
        {
            var json = new JObject
            {
                ["connection"] = Connection?.ToJson(),
                ["createsMissing"] = CreatesMissing,
                ["backsUpFirst"] = BacksUpFirst,
            };
            if (Database != null) json["database"] = Database;
            if (KeepBackups is int keep) json["keepBackups"] = keep;
            return json;
        }

        /// <summary>Null when the value is no object or names no readable connection.</summary>
        public static SyncScheduleTarget FromJson(JToken token)
        {
            if (!(token is JObject json) || BackupConnectionRef.FromJson(ScheduleJson.Object(json, "connection")) is not { } connection) return null;
            return new SyncScheduleTarget(connection, ScheduleJson.String(json, "database"))
            {
                CreatesMissing = ScheduleJson.Bool(json, "createsMissing") ?? false,
                BacksUpFirst = ScheduleJson.Bool(json, "backsUpFirst") ?? true,
                KeepBackups = ScheduleJson.Int(json, "keepBackups") is int keep && keep > 0 ? keep : null,
            };
        }
    }

    /// <summary>A folder a sync schedule restores from, and the dump files in it it takes.</summary>
    internal sealed class SyncScheduleFolder
    {
        public SyncScheduleFolder(string path, List<SyncScheduleDumpFile> files)
        {
            Path = path;
            Files = files;
        }

        public string Path { get; set; }

        public List<SyncScheduleDumpFile> Files { get; set; }

        public SyncScheduleFolder Clone() => new SyncScheduleFolder(Path, Files.ToList());

        public JObject ToJson() => new JObject
        {
            ["path"] = Path,
            ["files"] = new JArray(Files.Select(file => file.ToJson())),
        };

        public static SyncScheduleFolder FromJson(JToken token)
        {
            if (!(token is JObject json) || ScheduleJson.String(json, "path") is not string path) return null;
            return new SyncScheduleFolder(path, ScheduleJson.TolerantList(ScheduleJson.Array(json, "files"), SyncScheduleDumpFile.FromJson));
        }
    }

    /// <summary>
    /// One dump a folder sync takes: a file name in which every run of digits (dates, times,
    /// counters) may differ, so each run picks the newest file of that name.
    /// </summary>
    internal sealed class SyncScheduleDumpFile
    {
        public SyncScheduleDumpFile(string name)
        {
            Pattern = PatternOf(name);
            var stem = SyncDumpFile.DatabaseName(Pattern);
            var star = stem.IndexOf('*');
            var database = (star < 0 ? stem : stem.Substring(0, star)).TrimEnd('_', '-', '.', ' ');
            Database = database.Length > 0 ? database : stem;
        }

        /// <summary>The name with each run of digits written as "*".</summary>
        public string Pattern { get; }

        /// <summary>The database the file restores into when the target names none.</summary>
        public string Database { get; }

        public static string PatternOf(string name) => Regex.Replace(name ?? "", "[0-9]+", "*");

        /// <summary>True when the file name is this one with any digits where the pattern has "*".</summary>
        public bool Matches(string fileName)
        {
            var expression = "^" + string.Join("[0-9]+", Pattern.Split('*').Select(Regex.Escape)) + "$";
            return Regex.IsMatch(fileName ?? "", expression, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public JObject ToJson() => new JObject { ["pattern"] = Pattern };

        public static SyncScheduleDumpFile FromJson(JToken token) =>
            token is JObject json && ScheduleJson.String(json, "pattern") is string pattern ? new SyncScheduleDumpFile(pattern) : null;
    }

    /// <summary>The tables and views a sync schedule takes from one source database.</summary>
    internal sealed class SyncScheduleScope
    {
        public SyncScheduleScope(List<SyncObjectName> tables, List<SyncObjectName> views)
        {
            Tables = tables;
            Views = views;
        }

        public List<SyncObjectName> Tables { get; }

        public List<SyncObjectName> Views { get; }

        public SyncScheduleScope Clone() => new SyncScheduleScope(Tables.ToList(), Views.ToList());

        public JObject ToJson() => new JObject
        {
            ["tables"] = new JArray(Tables.Select(Name)),
            ["views"] = new JArray(Views.Select(Name)),
        };

        public static SyncScheduleScope FromJson(JToken token)
        {
            if (!(token is JObject json)) return null;
            var tables = ScheduleJson.List(json, "tables", ObjectName);
            if (tables == null) return null;
            return new SyncScheduleScope(tables, ScheduleJson.List(json, "views", ObjectName) ?? new List<SyncObjectName>());
        }

        private static JObject Name(SyncObjectName name) => new JObject { ["schema"] = name.Schema, ["name"] = name.Name };

        private static SyncObjectName ObjectName(JToken token) =>
            token is JObject json && ScheduleJson.String(json, "name") is string name ? new SyncObjectName(ScheduleJson.String(json, "schema") ?? "", name) : null;
    }
}
