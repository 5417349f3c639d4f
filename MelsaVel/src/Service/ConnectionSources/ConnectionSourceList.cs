using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelsaVel.Libraries;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// The list of added sources (ID, name, folder), kept in one plist in the app's folder and
    /// shared by every window. Each change reads the file again first, so a change made by another
    /// window is kept; a change that can't be saved answers null.
    /// </summary>
    internal static class ConnectionSourceList
    {
        private static readonly object Gate = new object();

        public static string FilePath => Constants.HomePath + @"\ConnectionSources.plist";

        public static FileStamp? Stamp()
        {
            return SourceFolder.StampNow(FilePath);
        }

        public static List<ConnectionSource> ReadSources()
        {
            lock (Gate) return ReadSources(ReadFile());
        }

        /// <summary>The name a source shows when it was given none: its folder's own name.</summary>
        public static string FolderName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var name = Path.GetFileName(path.TrimEnd('\\', '/'));
            return string.IsNullOrEmpty(name) ? path : name;
        }

        public static IReadOnlyList<ConnectionSource> AddSource(ConnectionSource source)
        {
            return Change(file => Add(file, source));
        }

        /// <summary>
        /// The folder of the old "shared connection path" setting, added once as a source; it is
        /// noted in the same write, so it is never added twice.
        /// </summary>
        public static IReadOnlyList<ConnectionSource> AddMigratedSource(ConnectionSource source)
        {
            return Change(file =>
            {
                Add(file, source);
                file["MigratedCustomPath"] = true;
            });
        }

        public static IReadOnlyList<ConnectionSource> RemoveSource(string id)
        {
            return Change(file => Records(file).RemoveAll(record => RecordID(record) == id));
        }

        public static IReadOnlyList<ConnectionSource> RenameSource(string id, string name)
        {
            return Change(file =>
            {
                foreach (var record in Records(file).Where(record => RecordID(record) == id)) record["Name"] = name;
            });
        }

        public static IReadOnlyList<ConnectionSource> SetSourcePath(string id, string path)
        {
            return Change(file =>
            {
                foreach (var record in Records(file).Where(record => RecordID(record) == id)) record["Path"] = path;
            });
        }

        public static bool MigratedCustomPath()
        {
            lock (Gate)
            {
                var file = ReadFile();
                return file != null && file.TryGetValue("MigratedCustomPath", out var value) && value is bool migrated && migrated;
            }
        }

        public static void SetMigratedCustomPath()
        {
            Change(file => file["MigratedCustomPath"] = true);
        }

        private static void Add(Dictionary<string, object> file, ConnectionSource source)
        {
            Records(file).Add(new Dictionary<string, object>
            {
                ["ID"] = source.Id,
                ["Name"] = source.Name ?? "",
                ["Path"] = source.Path ?? "",
            });
        }

        private static IReadOnlyList<ConnectionSource> Change(Action<Dictionary<string, object>> change)
        {
            lock (Gate)
            {
                var file = ReadFile();
                // A list that can't be read is not written over.
                if (file == null) return null;
                change(file);
                byte[] data;
                try
                {
                    data = Encoding.UTF8.GetBytes(PlistCS.Plist.writeXml(file));
                }
                catch (Exception error)
                {
                    AppDelegate.LogFile("Failed to write " + FilePath + ": " + error.Message);
                    return null;
                }
                if (!SourceFolder.WriteFile(FilePath, data)) return null;
                return ReadSources(file);
            }
        }

        /// <summary>The file's content; an empty dictionary when there is no file yet, null when it can't be read.</summary>
        private static Dictionary<string, object> ReadFile()
        {
            byte[] data;
            try
            {
                if (!File.Exists(FilePath)) return new Dictionary<string, object>();
                data = File.ReadAllBytes(FilePath);
            }
            catch (Exception error)
            {
                AppDelegate.LogFile("Failed to read " + FilePath + ": " + error.Message);
                return null;
            }
            if (data.Length == 0) return new Dictionary<string, object>();
            return SourceFolder.ParsePlist(data, FilePath) as Dictionary<string, object>;
        }

        private static List<Dictionary<string, object>> Records(Dictionary<string, object> file)
        {
            // The list is kept as records only, and put back in the file, so the caller's changes
            // land in what is written.
            var records = (file.TryGetValue("Sources", out var value) && value is IEnumerable<object> items
                ? items.OfType<Dictionary<string, object>>()
                : Enumerable.Empty<Dictionary<string, object>>()).ToList();
            file["Sources"] = records;
            return records;
        }

        private static string RecordID(Dictionary<string, object> record)
        {
            return record.TryGetValue("ID", out var id) ? id as string : null;
        }

        private static List<ConnectionSource> ReadSources(Dictionary<string, object> file)
        {
            var sources = new List<ConnectionSource>();
            if (file == null) return sources;
            if (!file.TryGetValue("Sources", out var value) || !(value is IEnumerable<object> items)) return sources;
            foreach (var record in items.OfType<Dictionary<string, object>>())
            {
                var id = RecordID(record);
                var path = record.TryGetValue("Path", out var rawPath) ? rawPath as string : null;
                // A record without an ID or a folder, or one that repeats an ID, is skipped.
                if (string.IsNullOrEmpty(id) || id == "local" || string.IsNullOrEmpty(path) || sources.Any(source => source.Id == id)) continue;
                var name = record.TryGetValue("Name", out var rawName) ? rawName as string : null;
                sources.Add(new ConnectionSource(id, string.IsNullOrEmpty(name) ? FolderName(path) : name, path));
            }
            return sources;
        }
    }
}
