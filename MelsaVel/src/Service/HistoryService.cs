/*
 * Keeps the app's on-disk stores: the query history, the favourite queries, the metrics boards
 * and, per connection, the scratch files holding each editor's last SQL and each table's view
 * options. Each folder getter goes through Ensure, which creates the folder and only logs when it
 * can't, so a returned path may still be missing. File reads and writes catch I/O and permission
 * errors, log them through AppDelegate.Logger and hand back null or an empty result rather than
 * throwing. Favourites are read as a tree of FavoriteSection objects. Table options live in one
 * JSON file per connection, and all reads and read-modify-write updates of it go through one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Libraries;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Where the app keeps what the user ran and kept: the query history (Data\History\&lt;connection&gt;\&lt;day&gt;),
    /// the favourite queries (Data\Favorite, or the shared query folder the settings name, plus the
    /// folders the user added), the metrics boards, and per connection the scratch files (Tmp):
    /// each editor's last SQL and each table's view options.
    /// </summary>
    public static class HistoryService
    {
        /// <summary>
        /// The file sits in TmpPath()\&lt;connection id&gt;, one per connection, holding the
        /// options of all of that connection's tables.
        /// </summary>
        private const string TableOptionsFileName = "TableOptions.json";
        /// <summary>
        /// These three strings are the keys of the dictionary LoadTableOptions returns and
        /// SaveTableOptions reads, so callers must use them exactly.
        /// </summary>
        private const string ColumnSizeKey = "columnSize";
        private const string ColumnPositionKey = "columnPosition";
        private const string FilterStateKey = "filterState";
        /// <summary>
        /// Static, so it serializes table-option access across all callers in this process;
        /// UpdateTableOptions takes it again through ReadTableOptions, which Monitor allows on the
        /// same thread.
        /// </summary>
        private static readonly object tableOptionsGate = new object();

        #region Folders

        /// <summary>
        /// The history root; SaveHistory puts one folder per connection under it, each holding one
        /// folder per day.
        /// </summary>
        public static string HistoryPath()
        {
            // Ensure returns the path even when creating it failed, so callers must not assume the
            // folder exists.
            return Ensure(Path.Combine(Constants.HomePath, "Data", "History"));
        }

        /// <summary>The favourites folder: the shared query folder when the settings name one, else the app's own.</summary>
        public static string FavoritePath()
        {
            // AppSetting may be null, and the null-conditional then falls back to the app's own
            // folder.
            string shared = AppDelegate.AppSetting?.SharedQueryPath;
            return Ensure(string.IsNullOrWhiteSpace(shared) ? Path.Combine(Constants.HomePath, "Data", "Favorite") : shared);
        }

        /// <summary>The scratch folder: the shared temp folder when the settings name one, else the app's own.</summary>
        public static string TmpPath()
        {
            string shared = AppDelegate.AppSetting?.SharedTempPath;
            return Ensure(string.IsNullOrWhiteSpace(shared) ? Path.Combine(Constants.HomePath, "Tmp") : shared);
        }

        public static string GetFavoriteRootPath()
        {
            return FavoritePath();
        }

        /// <summary>The name a query's folder shows under: "Ungrouped" for the favourites folder itself, else the folder's name.</summary>
        public static string GetFavoriteFolderDisplayName(string folderPath)
        {
            // A null or empty path is treated like the favourites root and shows as "Ungrouped".
            if (string.IsNullOrEmpty(folderPath) || IsSamePath(folderPath, FavoritePath()))
                return Localizer.Localized("Ungrouped");
            // Trimming first keeps a trailing separator from yielding an empty name:
            // "C:\Q\Reports\" gives "Reports".
            return Path.GetFileName(folderPath.TrimEnd('\\', '/'));
        }

        /// <summary>True when both name the same file or folder (full paths, either separator, any case).</summary>
        public static bool IsSamePath(string path, string other)
        {
            // A null or empty side never matches, not even two empty paths.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(other)) return false;
            // Example: "c:/data/fav/" and "C:\Data\Fav" both normalize to "C:\Data\Fav" and
            // compare equal.
            return string.Equals(Normalized(path), Normalized(other), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The day folders of a connection's history, the newest first.</summary>
        public static List<string> HistoryDays(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return new List<string>();
                // Ordered by folder creation time, not by the day in the folder's name.
                return new DirectoryInfo(folder).EnumerateDirectories()
                    .OrderByDescending(directory => directory.CreationTimeUtc)
                    .Select(directory => directory.FullName)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // A failure gives the same empty list as a connection with no history.
                AppDelegate.Logger("Read history days error: " + ex.Message);
                return new List<string>();
            }
        }

        /// <summary>
        /// Writes a run query to a new entry in today's folder of the connection's history; null
        /// when nothing was written.
        /// </summary>
        public static Query SaveHistory(Connection connection, string queryText)
        {
            if (string.IsNullOrWhiteSpace(queryText) || connection == null)
                return null;
            try
            {
                // The day is local time while the file name below is UTC; a null connection ID
                // drops out of Path.Combine, so the day folder lands directly in the history root.
                var dayFolder = Path.Combine(HistoryPath(), connection.ID ?? "", DateTime.Now.ToString("yyyy-MM-dd"));
                Directory.CreateDirectory(dayFolder);
                // Entries are named by their Unix time in milliseconds (HistoryRetention ages them
                // by it) and written through a .tmp file, so a half-written entry is never listed.
                var filePath = Path.Combine(dayFolder, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".sql");
                var tmpPath = filePath + ".tmp";
                File.WriteAllText(tmpPath, queryText);
                // Overwriting means two saves in the same millisecond leave one entry, with the
                // later text.
                File.Move(tmpPath, filePath, true);
                var query = Query.FromPath(filePath);
                // The entry is marked as history only when Query.FromPath gave back an object.
                if (query != null)
                    query.IsHistory = true;
                return query;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                AppDelegate.Logger("Save history error: " + ex.Message);
                return null;
            }
        }

        /// <summary>The file that keeps the last SQL of an editor of a connection's database.</summary>
        public static string GetLastSQLPath(Connection connection, string database, int editorIndex)
        {
            // With no connection id there is no scratch folder, so callers get null and must check
            // for it.
            if (connection == null || string.IsNullOrEmpty(connection.ID)) return null;
            string folder = Ensure(Path.Combine(TmpPath(), connection.ID));
            // Example: database "sales:main" and editor 1 give "sales_main_1.sql" under Tmp\<id>;
            // a null database gives "_1.sql".
            return Path.Combine(folder, SafeFileName(database ?? "") + "_" + editorIndex + ".sql");
        }

        #endregion

        #region Favourites

        /// <summary>The folders the user added to the favourites (their paths, as the settings keep them).</summary>
        public static List<string> ExtendedFolders()
        {
            var folders = new List<string>();
            var favorites = AppDelegate.AppSetting?.Favorites;
            if (favorites == null) return folders;
            foreach (var item in favorites)
            {
                // Each settings entry is a dictionary with a "path" key; duplicates are dropped by
                // exact, case-sensitive match, so "C:\X" and "c:\x" both stay.
                if (item != null && item.TryGetValue("path", out var path) && !string.IsNullOrWhiteSpace(path) && !folders.Contains(path))
                    folders.Add(path);
            }
            return folders;
        }

        /// <summary>
        /// Reads the favourites: the favourites folder's own queries (a group that can't be edited),
        /// each of its subfolders as a group, then each folder the user added.
        /// </summary>
        public static List<FavoriteSection> LoadFavoriteSection(List<string> folders)
        {
            string root = FavoritePath();
            var sections = new List<FavoriteSection>();
            // The root's own group is named after its folder and can't be edited; its subfolders
            // follow as separate top-level sections.
            var ungrouped = new FavoriteSection
            {
                Name = Path.GetFileName(root.TrimEnd('\\', '/')),
                GroupName = Path.GetFileName(root.TrimEnd('\\', '/')),
                Path = root,
                IsEditable = false,
            };
            // Only the root's files here; its subfolders are loaded below as sections of their
            // own.
            ungrouped.Members.AddRange(LoadQueries(root));
            sections.Add(ungrouped);
            foreach (string subfolder in Folders(root))
                sections.Add(LoadSection(subfolder, false));
            // A null list is treated as empty, leaving only the root's sections.
            foreach (string folder in folders ?? new List<string>())
            {
                // A user folder that is gone is still listed, empty and marked unavailable, so it
                // stays visible instead of vanishing.
                if (!Directory.Exists(folder))
                {
                    string name = Path.GetFileName(folder.TrimEnd('\\', '/'));
                    sections.Add(new FavoriteSection { Name = name, GroupName = name, Path = folder, IsUserGroup = true, IsEditable = true, IsAvailable = false });
                    continue;
                }
                sections.Add(LoadSection(folder, true));
            }
            return sections;
        }

        /// <summary>Makes a favourites folder <paramref name="name"/> in <paramref name="parentGroup"/> (the favourites folder when null).</summary>
        public static bool AddFavoriteGroup(string name, string parentGroup)
        {
            // Names that are blank or hold characters invalid in a file name are refused before
            // any disk access.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            string parent = string.IsNullOrEmpty(parentGroup) ? FavoritePath() : parentGroup;
            string path = Path.Combine(parent, name.Trim());
            try
            {
                // An existing folder returns false with no alert, unlike an I/O failure below.
                if (Directory.Exists(path)) return false;
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppDelegate.Logger("Add favorite group error: " + ex.Message);
                // Unlike the other failures in this class, this one is also shown to the user.
                Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
                return false;
            }
        }

        /// <summary>Deletes a favourites folder with its queries.</summary>
        public static void DelFavoriteGroup(FavoriteSection section)
        {
            if (section == null || string.IsNullOrEmpty(section.Path)) return;
            // The favourites root itself is never deleted, whichever separator or case the
            // section's path uses.
            if (IsSamePath(section.Path, FavoritePath())) return;
            SystemService.DelDir(section.Path);
        }

        /// <summary><paramref name="name"/>, or "name 2", "name 3", ... when a favourite of that name exists in the folder.</summary>
        public static string UniqueFavoriteName(string folderPath, string name)
        {
            // Example: with "Report.sql" and "Report 2.sql" in the folder, "Report" becomes
            // "Report 3"; the counter starts at 2.
            string candidate = name;
            int counter = 2;
            while (File.Exists(Path.Combine(folderPath, candidate + ".sql")))
                candidate = name + " " + counter++;
            return candidate;
        }

        /// <summary>Tells the open query editors that a favourite was renamed (moved from <paramref name="oldPath"/>).</summary>
        public static void NotifyFavoriteQueryRenamed(string oldPath, Query query)
        {
            var application = Application.Current;
            // With no Application object there are no windows to tell.
            if (application == null) return;
            foreach (Window window in application.Windows)
            {
                // Searches each open window for CustomQuery editors and hands every one the old
                // path and the renamed query.
                foreach (var editor in window.FindChildrens<CustomQuery>())
                    editor.RenameEditedQuery(oldPath, query);
            }
        }

        /// <summary>
        /// Recursive: a folder's subfolder sections are added to its Members before its queries,
        /// and isUserGroup is passed down unchanged.
        /// </summary>
        private static FavoriteSection LoadSection(string folder, bool isUserGroup)
        {
            string name = Path.GetFileName(folder.TrimEnd('\\', '/'));
            var section = new FavoriteSection
            {
                Name = name,
                GroupName = name,
                Path = folder,
                IsUserGroup = isUserGroup,
                IsEditable = true,
                IsAvailable = true,
            };
            foreach (string subfolder in Folders(folder))
                section.Members.Add(LoadSection(subfolder, isUserGroup));
            section.Members.AddRange(LoadQueries(folder));
            return section;
        }

        private static IEnumerable<Query> LoadQueries(string folder)
        {
            var queries = new List<Query>();
            try
            {
                if (!Directory.Exists(folder)) return queries;
                string folderName = GetFavoriteFolderDisplayName(folder);
                // The extension check keeps only files ending exactly in .sql, since Windows
                // pattern matching can also return longer extensions such as ".sqlx"; files are
                // sorted by name, ignoring case.
                foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.sql").Where(f => f.Extension.Equals(".sql", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // A query's tag comes from the file beside it named "<name>.sql.tag"; a null
                    // read becomes an empty tag.
                    queries.Add(new Query(Path.GetFileNameWithoutExtension(file.Name), file.FullName, SystemService.ReadFile(file.FullName + ".tag") ?? "")
                    {
                        DisplayName = file.Name,
                        CreatedDate = file.CreationTime,
                        ModifiedDate = file.LastWriteTime,
                        FolderName = folderName,
                    });
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // On a failure partway through, the queries read before the error are still
                // returned.
                AppDelegate.Logger("Load favorites error: " + ex.Message);
            }
            return queries;
        }

        private static IEnumerable<string> Folders(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return Array.Empty<string>();
                // Hidden folders are skipped, and ToList runs inside the try so enumeration errors
                // are caught here and not later in the caller's loop.
                return new DirectoryInfo(folder).EnumerateDirectories()
                    .Where(d => (d.Attributes & FileAttributes.Hidden) == 0)
                    .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(d => d.FullName)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                AppDelegate.Logger("Load favorite folders error: " + ex.Message);
                return Array.Empty<string>();
            }
        }

        #endregion

        #region Metrics boards

        /// <summary>The metrics boards (*.metricsboard) in a folder, the oldest first.</summary>
        public static List<MetricsBoard> LoadMetricsBoards(string folder)
        {
            var boards = new List<MetricsBoard>();
            try
            {
                if (!Directory.Exists(folder)) return boards;
                // Boards with the same creation time are ordered by name, ignoring case.
                foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.metricsboard").OrderBy(f => f.CreationTimeUtc).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // The inner catch logs and skips a board that fails to load, so the others
                    // still load.
                    try
                    {
                        boards.Add(new MetricsBoard(file.FullName));
                    }
                    catch (Exception ex)
                    {
                        AppDelegate.Logger("Load metrics board error: " + file.Name + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                AppDelegate.Logger("Load metrics boards error: " + ex.Message);
            }
            return boards;
        }

        #endregion

        #region Table options

        /// <summary>
        /// The view options kept for a table: its column widths ("columnSize"), column order
        /// ("columnPosition") and whether the filter was open ("filterState", null when never saved).
        /// </summary>
        public static Dictionary<string, object> LoadTableOptions(Connection connection, string database, SQLItem item)
        {
            // All three keys are always present, null when nothing was kept, so callers can index
            // without TryGetValue.
            var options = new Dictionary<string, object>
            {
                [ColumnSizeKey] = null,
                [ColumnPositionKey] = null,
                [FilterStateKey] = null,
            };
            // ReadTableOptions gives null only when the connection has no id; a missing or bad
            // file reads as empty.
            var stored = ReadTableOptions(connection);
            if (stored == null || !stored.TryGetValue(TableKey(database, item), out var saved)) return options;
            if (saved.ColumnSize != null)
            {
                var converter = new DataGridLengthConverter();
                var sizes = new Dictionary<string, DataGridLength>();
                foreach (var pair in saved.ColumnSize)
                {
                    try
                    {
                        // Widths are kept as invariant strings such as "120", "Auto" or "2*"; an
                        // entry that fails to parse is dropped without a log.
                        if (converter.ConvertFromInvariantString(pair.Value) is DataGridLength length) sizes[pair.Key] = length;
                    }
                    catch (Exception ex) when (ex is FormatException || ex is NotSupportedException)
                    {
                    }
                }
                options[ColumnSizeKey] = sizes;
            }
            if (saved.ColumnPosition != null) options[ColumnPositionKey] = new Dictionary<string, int>(saved.ColumnPosition);
            // Stays null when no filter state was kept for the table.
            options[FilterStateKey] = saved.FilterState;
            return options;
        }

        public static void SaveTableOptions(Connection connection, string database, SQLItem item, Dictionary<string, object> options)
        {
            if (connection == null || item == null || options == null) return;
            var record = new TableOptionsRecord();
            // Only a Dictionary<string, DataGridLength> is taken; any other value leaves
            // ColumnSize null in the record.
            if (options.TryGetValue(ColumnSizeKey, out var sizes) && sizes is Dictionary<string, DataGridLength> columnSizes)
            {
                var converter = new DataGridLengthConverter();
                record.ColumnSize = columnSizes.ToDictionary(pair => pair.Key, pair => converter.ConvertToInvariantString(pair.Value));
            }
            if (options.TryGetValue(ColumnPositionKey, out var positions) && positions is Dictionary<string, int> columnPositions)
                record.ColumnPosition = new Dictionary<string, int>(columnPositions);
            // A value that isn't a string is saved as null.
            if (options.TryGetValue(FilterStateKey, out var state)) record.FilterState = state as string;
            // The table's whole record is replaced, so a key missing from options clears what was
            // kept for it.
            UpdateTableOptions(connection, stored => stored[TableKey(database, item)] = record);
        }

        /// <summary>Forgets what was kept for a table (it was dropped).</summary>
        public static void RemoveTableStatistics(Connection connection, string database, SQLItem item)
        {
            if (connection == null || item == null) return;
            UpdateTableOptions(connection, stored => stored.Remove(TableKey(database, item)));
        }

        private sealed class TableOptionsRecord
        {
            public Dictionary<string, string> ColumnSize { get; set; }
            public Dictionary<string, int> ColumnPosition { get; set; }
            public string FilterState { get; set; }
        }

        private static string TableKey(string database, SQLItem item)
        {
            // Example: database "shop", schema "dbo", table "orders" gives "shop\ndbo\norders"; a
            // null part becomes empty.
            return (database ?? "") + "\n" + (item?.Schema ?? "") + "\n" + (item?.Name ?? "");
        }

        private static string TableOptionsPath(Connection connection)
        {
            if (connection == null || string.IsNullOrEmpty(connection.ID)) return null;
            // Builds the path only; the connection's folder is not created here.
            return Path.Combine(TmpPath(), connection.ID, TableOptionsFileName);
        }

        private static Dictionary<string, TableOptionsRecord> ReadTableOptions(Connection connection)
        {
            string path = TableOptionsPath(connection);
            if (path == null) return null;
            lock (tableOptionsGate)
            {
                try
                {
                    if (!File.Exists(path)) return new Dictionary<string, TableOptionsRecord>();
                    // Malformed JSON lands in the catch and reads as empty, so the next update
                    // rewrites the file with only the new change.
                    return JsonSerializer.Deserialize<Dictionary<string, TableOptionsRecord>>(File.ReadAllText(path))
                        ?? new Dictionary<string, TableOptionsRecord>();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    AppDelegate.Logger("Read table options error: " + ex.Message);
                    return new Dictionary<string, TableOptionsRecord>();
                }
            }
        }

        private static void UpdateTableOptions(Connection connection, Action<Dictionary<string, TableOptionsRecord>> change)
        {
            string path = TableOptionsPath(connection);
            if (path == null) return;
            lock (tableOptionsGate)
            {
                // Holding the lock across read, change and write keeps two updates from dropping
                // each other's tables.
                var stored = ReadTableOptions(connection) ?? new Dictionary<string, TableOptionsRecord>();
                change(stored);
                SystemService.SafeWriteFile(JsonSerializer.SerializeToUtf8Bytes(stored), path);
            }
        }

        #endregion

        private static string Ensure(string folder)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException)
            {
                AppDelegate.Logger("Create folder error: " + folder + ": " + ex.Message);
            }
            return folder;
        }

        private static string Normalized(string path)
        {
            try
            {
                // Resolves relative paths against the current directory; if that throws, the path
                // is compared as given.
                path = Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
            }
            // Trailing separators are trimmed so "C:\A\" and "C:\A" compare equal.
            return path.Replace('/', '\\').TrimEnd('\\');
        }

        private static string SafeFileName(string name)
        {
            // Each character invalid in a file name becomes '_'.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
