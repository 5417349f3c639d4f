/*
 * Copies the History, Favorite, Metrics and AIChat folders from the Cache directory under the home
 * path into the Data directory. MigrateIfNeeded skips everything as soon as any of those folders
 * already exists under Data. Otherwise it copies each folder that exists in Cache and has no file
 * or directory of that name in Data. It copies rather than moves, so the Cache originals remain.
 */
using System;
using System.IO;
using MelsaVel.Libraries;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service;

internal class CacheDataMigrationService
{
    private static string CachePath => Path.Combine(Constants.HomePath, "Cache");

    private static string DataPath => Path.Combine(Constants.HomePath, "Data");

    private static readonly string[] FolderNames = ["History", "Favorite", "Metrics", "AIChat"];

    public static void MigrateIfNeeded()
    {
        foreach (var folderName in FolderNames)
        {
            // If the data folder already has the subdirectory, no need to migrate
            if (Directory.Exists(Path.Combine(DataPath, folderName)))
            {
                return;
            }
        }

        try
        {
            Directory.CreateDirectory(DataPath);
        }
        catch (Exception ex)
        {
            AppDelegate.Logger($"Create data folder error: {ex.Message}");
            return;
        } 

        foreach (var folderName in FolderNames)
        {
            var oldPath = Path.Combine(CachePath, folderName);
            var newPath = Path.Combine(DataPath, folderName);
            
            // A failure inside one folder's copy is logged and stops only that folder. Files
            // already copied stay, and the remaining folders are still tried.
            if (Directory.Exists(oldPath) && !File.Exists(newPath) && !Directory.Exists(newPath))
            {
                try
                {
                    CopyDirectory(oldPath, newPath);
                }
                catch (Exception ex)
                {
                    AppDelegate.Logger($"Migrate cache data folder error: {ex.Message}");
                }
            }
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        foreach (var file in Directory.GetFiles(source))
        {
            var destFile = Path.Combine(destination, Path.GetFileName(file));
            // With overwrite disabled, an existing destination file throws, and the caller logs
            // it.
            File.Copy(file, destFile, overwrite: false);
        }

        foreach (var dir in Directory.GetDirectories(source))
        {
            var destDir = Path.Combine(destination, Path.GetFileName(dir));
            CopyDirectory(dir, destDir);
        }
    }
}
