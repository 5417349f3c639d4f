using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Models.Setting
{
    /// <summary>
    /// The mutex is named, so the lock is shared with every process on the machine that opens the
    /// same name, not just threads of this one.
    /// </summary>
    public static class SettingService
    {
        // Use a named mutex to prevent race conditions
        private static readonly Mutex fileMutex = new Mutex(false, "SettingFileMutex");

        // Default settings
        private static readonly Setting DefaultSettings = new Setting
        {
            // Initialize lists
            RecentMatchedKeywords = new List<string>(),
            Favorites = new List<Dictionary<string, string>>(),
            BackupFileNamePatterns = new List<string>(),
            ExportFileNamePatterns = new List<string>(),
            RecentOpenedFavoriteGroups = new List<string>(),
            Variables = new List<Dictionary<string, string>>(),
            
            // Theme, layout, search and tag defaults
            ThemeName = "Dark",
            Themes = new Dictionary<string, Dictionary<string, string>>(),
            DefaultDarkTheme = "Dark",
            DefaultLightTheme = "Light",
            LeftSidebarWidth = 200,
            RightSidebarWidth = 200,
            MetricsLeftSidebarWidth = 200,
            SearchMatchingStategy = "fuzzy",
            Tags = new Dictionary<string, string>
            {
                { "local", "" },
                { "testing", "" },
                { "staging", "" },
                { "development", "" },
                { "production", "" }
            },
        };

        // Load settings, migrating from plist and falling back to defaults
        public static Setting LoadSettings()
        {
            // Any failure, including in migration, lands in the catch below, which falls back to
            // defaults and writes them only when no settings file exists.
            try
            {
                string plistFilePath = SettingConstants.PlistSettingPath;
                string jsonFilePath = SettingConstants.JsonSettingPath;

                // Check if we need to migrate from plist to JSON
                SettingMigrationService.MigratePlistToJson(plistFilePath, jsonFilePath);

                // If json file doesn't exist, create with default settings
                if (!File.Exists(jsonFilePath))
                {
                    AppDelegate.LogFile("Settings file not found. Creating default settings.");
                    SaveSettings(jsonFilePath, DefaultSettings);
                    // Returns the shared default instance itself, the same object just written to
                    // disk.
                    return DefaultSettings.InitializeTracking();
                }

                // Load settings from json file
                using (var fileStream = new FileStream(jsonFilePath,
                       FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fileStream))
                {
                    string jsonContent = reader.ReadToEnd();
                    // A JSON literal null deserializes to null and falls back to the shared
                    // defaults; malformed JSON throws instead and takes the catch path below.
                    var settings = JsonSerializer.Deserialize<Setting>(jsonContent, SettingConstants.JsonOptions) ?? DefaultSettings;
                    return settings.InitializeTracking();
                }
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile($"Error loading settings: {ex.Message}. Using default settings.");
                // This is the shared static DefaultSettings instance, not a copy, so whatever
                // InitializeTracking or later edits do to it also affect every other fallback that
                // returns it.
                var settings = DefaultSettings;
                if (!File.Exists(SettingConstants.JsonSettingPath))
                {
                    settings.Save();
                }

                return settings.InitializeTracking();
            }
        }

        // Save settings with proper error handling and file access management
        public static void SaveSettings(string filePath, Setting settings)
        {
            // Stays false unless the wait succeeded or the mutex was abandoned, so the finally
            // block only releases a mutex this call holds.
            bool hasMutex = false;
            try
            {
                // Try to acquire the mutex with timeout
                try
                {
                    // Waits at most five seconds; on timeout nothing is written and the only trace
                    // is the log line, so callers cannot tell a skipped save from a completed one.
                    hasMutex = fileMutex.WaitOne(TimeSpan.FromSeconds(5), false);
                    if (!hasMutex)
                    {
                        AppDelegate.LogFile("Could not acquire mutex to save settings.");
                        return;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // Another thread abandoned the mutex, but we can still continue
                    hasMutex = true;
                }

                string jsonContent = JsonSerializer.Serialize(settings, SettingConstants.JsonOptions);

                // Use a temporary file approach
                string tempFilePath = filePath + ".tmp";
                // The .bak name is both the copy made before replacing and the backup argument
                // File.Replace writes the old file to, so on success it is deleted and only a
                // failed replace leaves it behind.
                string backupFilePath = filePath + ".bak";

                // Write to the temp file first
                using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(fileStream))
                {
                    // The temp file is created with FileShare.None, so a second writer that got
                    // past the mutex fails here with an IOException.
                    writer.Write(jsonContent);
                }

                // Check if the original file exists first
                if (File.Exists(filePath))
                {
                    // Make a backup of the original file
                    File.Copy(filePath, backupFilePath, true);

                    // Replace the main file with our new version atomically
                    File.Replace(tempFilePath, filePath, backupFilePath);

                    // Delete the backup file if everything is successful
                    File.Delete(backupFilePath);
                }
                else
                {
                    // If the original doesn't exist, just rename the temp file
                    File.Move(tempFilePath, filePath);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                AppDelegate.LogFile($"Access denied when saving settings: {ex.Message}");
            }
            catch (IOException ex)
            {
                AppDelegate.LogFile($"I/O error saving settings: {ex.Message}");
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile($"Unexpected error saving settings: {ex.Message}");
            }
            finally
            {
                if (hasMutex)
                {
                    try
                    {
                        // Release must run on the same thread that acquired the mutex, which holds
                        // here because acquire and release share this one call.
                        fileMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                        // Mutex wasn't owned, just ignore
                    }
                }
            }
        }
    }
}
