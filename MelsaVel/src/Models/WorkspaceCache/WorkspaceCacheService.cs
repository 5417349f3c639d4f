/*
 * Wraps WorkspaceCacheParser around one fixed path, HomePath\Cache\workspace.json, computed once
 * in a static field. Load gives null for a missing or unreadable file, and ClearCache ignores
 * delete failures. IsCacheAvailable checks only that the file exists, so Load may still return
 * null after it reports true.
 */
using System.IO;
using MelsaVel.Libraries;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Models.WorkspaceCache
{
    public static class WorkspaceCacheService
    {
        private static readonly string CachePath = Constants.HomePath + @"\Cache\workspace.json";

        public static WorkspaceCache Load()
        {
            var cache = WorkspaceCacheParser.LoadFromFile(CachePath);
            if (cache != null)
            {
                return cache;
            }

            return null;
        }

        public static void Save(WorkspaceCache cache)
        {
            WorkspaceCacheParser.SaveToFile(CachePath, cache);
        }

        public static void ClearCache()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    File.Delete(CachePath);
                }
            }
            catch { /* Ignore delete errors */}
        }

        public static bool IsCacheAvailable()
        {
            return File.Exists(CachePath);
        }
    }
}
