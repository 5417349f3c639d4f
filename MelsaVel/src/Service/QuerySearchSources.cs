/*
 * Builds flat lists of QuerySearchItem entries from the favorite groups held by AppDelegate and
 * from per-connection history folders on disk. Favorites are walked recursively with nested folder
 * paths joined by backslashes, and FindFavorite walks the same tree to match a file path
 * case-insensitively. History is produced lazily, one day folder at a time, newest file first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    public static class QuerySearchSources
    {
        public static IEnumerable<QuerySearchItem> Favorites()
        {
            var items = new List<QuerySearchItem>();
            foreach (var group in AppDelegate.FavoriteGroups)
            {
                // Non-editable groups are listed under the localized "Ungrouped" label instead of
                // their own name.
                var groupName = group.IsEditable ? group.Name : Localizer.Localized("Ungrouped");
                AddFavorites(items, group, groupName, group, "");
            }
            return items;
        }

        static void AddFavorites(List<QuerySearchItem> items, FavoriteSection group, string groupName, FavoriteSection section, string folder)
        {
            foreach (var member in section.Members)
            {
                if (member is FavoriteSection sub)
                    AddFavorites(items, group, groupName, sub, folder.Length == 0 ? sub.Name : folder + "\\" + sub.Name);
            }

            // This second pass adds the section's own queries only after all nested sections, so
            // nested entries come first.
            foreach (var member in section.Members)
            {
                if (member is Query query)
                    items.Add(new QuerySearchItem(query.FilePath, group.Path, groupName, query.Name, folder, true, false, group.IsUserGroup));
            }
        }

        public static Query FindFavorite(string path)
        {
            foreach (var group in AppDelegate.FavoriteGroups)
            {
                var query = FindFavorite(group, path);
                // The first matching group wins, and null comes back when no group holds the path.
                if (query != null) return query;
            }
            return null;
        }

        static Query FindFavorite(FavoriteSection section, string path)
        {
            foreach (var member in section.Members)
            {
                if (member is Query query && string.Equals(query.FilePath, path, StringComparison.OrdinalIgnoreCase))
                    return query;
                if (member is FavoriteSection sub)
                {
                    var found = FindFavorite(sub, path);
                    if (found != null) return found;
                }
            }
            return null;
        }

        public static IEnumerable<QuerySearchItem> History(Connection connection)
            => HistoryEntries(Path.Combine(HistoryService.HistoryPath(), connection.ID));

        static IEnumerable<QuerySearchItem> HistoryEntries(string folder)
        {
            foreach (var day in HistoryService.HistoryDays(folder))
            {
                List<FileInfo> sortedFiles;
                try
                {
                    var dir = new DirectoryInfo(day);
                    // The ordinal EndsWith check admits only names ending in exactly lowercase
                    // ".sql".
                    sortedFiles = dir.EnumerateFiles("*.sql")
                        .Where(file => file.Name.EndsWith(".sql", StringComparison.Ordinal))
                        .OrderByDescending(file => file.CreationTime)
                        .ToList();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    // A day folder that cannot be read is skipped, and enumeration continues with
                    // the next day.
                    continue;
                }

                var dayName = Path.GetFileName(day);
                foreach (var file in sortedFiles)
                    yield return new QuerySearchItem(file.FullName, day, dayName, file.CreationTime.ToLongTimeString(), "", false, true, false);
            }
        }
    }
}
