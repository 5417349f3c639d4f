/*
 * Reads and writes the workspace cache as indented JSON using one shared option set:
 * case-insensitive property names, public fields included, enums as strings and a
 * WorkspaceTabConverter. LoadFromFile returns null rather than throwing when the file is missing
 * or unreadable, and it logs read errors.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Models.WorkspaceCache
{
    public class WorkspaceCacheParser
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            Converters =
            {
                new JsonStringEnumConverter(),
                new WorkspaceTabConverter()
            }
        };

        public static WorkspaceCache LoadFromFile(string filePath)
        {
            if (!File.Exists(filePath)) return null;

            try
            {
                var jsonString = File.ReadAllText(filePath);
                // A file holding the JSON literal null also yields null.
                return JsonSerializer.Deserialize<WorkspaceCache>(jsonString, JsonOptions);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile($"Error reading file: {ex.Message}");
                return null;
            }
        }

        public static void SaveToFile(string filePath, WorkspaceCache data)
        {
            // Writing goes to a sibling .temp file first, so a failure during serialization or
            // writing leaves the existing cache file untouched. A leftover temp file from an
            // earlier run is simply overwritten.
            var tempPath = filePath + ".temp";

            try
            {
                var jsonString = JsonSerializer.Serialize(data, JsonOptions);
                // The Cache folder may not exist yet on a fresh install.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(tempPath, jsonString);

                // Replace old file
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                File.Move(tempPath, filePath);

                // Set to Hidden
                if (File.Exists(filePath))
                {
                    // SetAttributes replaces the whole attribute set, so the file ends up with
                    // only Hidden.
                    File.SetAttributes(filePath, FileAttributes.Hidden);
                }
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile($"Error writing file: {ex.Message}");
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }
    }
}
