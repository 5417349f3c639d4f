/*
 * Persists AI chat conversations as one JSON file per conversation under Data\AIChat\<connection
 * id>\[scope]\<folder>\<id>.json, below the application home path. Every public method resolves
 * its directory through GetScopedAIChatPath, so a blank scope points at the connection directory
 * and a named scope at a subdirectory of it. Reads, writes and deletes first create the root and
 * connection directories, and they log I/O or JSON errors through AppDelegate.Logger instead of
 * throwing. MoveConversations relocates a whole scope, and merges into an existing target instead
 * of overwriting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.AI;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    public static class AIChatService
    {
        /// <summary>
        /// Shared by every read and write: output uses camelCase names and indentation, input
        /// matches names case-insensitively, public fields are included, and NaN or Infinity
        /// round-trip as named literals.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        private static readonly string DataPath = MelsaVel.Libraries.Constants.HomePath + "\\Data";

        private static readonly string AIChatPath = DataPath + "\\AIChat";

        private static string GetConnAIChatPath(string connectionId) =>
            AIChatPath + "\\" + connectionId;

        /// <summary>
        /// For connection c1, a blank scope yields ...\AIChat\c1 and scope "db" yields
        /// ...\AIChat\c1\db, so scoped folders sit inside the unscoped one.
        /// </summary>
        private static string GetScopedAIChatPath(string connectionId, string scope) =>
            string.IsNullOrWhiteSpace(scope) 
            ? GetConnAIChatPath(connectionId)
            : System.IO.Path.Combine(GetConnAIChatPath(connectionId), scope);

        public static void MoveConversations(Connection connection, string oldScope, string newScope)
        {
            // A blank scope is refused because it would resolve to the connection directory
            // itself, and identical scopes leave nothing to move.
            if (string.IsNullOrWhiteSpace(oldScope) || string.IsNullOrWhiteSpace(newScope)) return;
            if (oldScope == newScope) return;
            var sourcePath = GetScopedAIChatPath(connection.ID!, oldScope);
            var targetPath = GetScopedAIChatPath(connection.ID!, newScope);
            try
            {
                if (!Directory.Exists(sourcePath)) return;
                // Scopes that differ only in letter case, such as "Db" and "db", can name the same
                // directory on a case-insensitive file system, and comparing full paths ignoring
                // case stops a move onto itself.
                if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase)) return;

                if (Directory.Exists(targetPath))
                {
                    MergeConversations(sourcePath, targetPath);
                }
                else
                {
                    // Directory.Move does not create missing parents, so the connection directory
                    // is created first. The move itself needs a target that does not exist yet,
                    // which the branch above ensures.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                    Directory.Move(sourcePath, targetPath);
                }
            }
            catch (Exception ex) 
            {
                AppDelegate.Logger($"Error moving conversations {oldScope}: {ex.Message}");
            }
        }

        /// <summary>
        /// Moves every file and subdirectory of source into target, and recurses where a
        /// subdirectory exists on both sides. A file whose name already exists in target is left in
        /// source, and source is deleted only when nothing remains in it, so conflicting
        /// conversations stay in the old scope.
        /// </summary>
        private static void MergeConversations(string source, string target)
        {
            // Loop all files and subdirectores
            foreach (var file in Directory.GetFiles(source))
            {
                var destFile = Path.Combine(target, Path.GetFileName(file));
                if (!File.Exists(destFile))
                {
                    File.Move(file, destFile);
                }
            }

            foreach (var directory in Directory.GetDirectories(source))
            {
                var destDir = Path.Combine(target, Path.GetFileName(directory));
                if (Directory.Exists(destDir))
                {
                    MergeConversations(directory, destDir);
                }
                else
                {
                    Directory.Move(directory, destDir);
                }
            }

            if (!Directory.GetFileSystemEntries(source).Any())
            {
                Directory.Delete(source);
            }
        }

        private static void EnsureRootDirs()
        {
            Directory.CreateDirectory(DataPath);
            Directory.CreateDirectory(AIChatPath);
        }

        /// <summary>
        /// The root directories are created even for a blank id, and CreateDirectory does nothing
        /// for directories that already exist.
        /// </summary>
        private static void EnsureConnAIChatDirs(string connectionId)
        {
            EnsureRootDirs();
            if (string.IsNullOrWhiteSpace(connectionId)) return;
            Directory.CreateDirectory(GetConnAIChatPath(connectionId));
        }

        public static List<AIConversationFolderModel> LoadConversationFolders(Connection connection, string scope = "")
        {
            EnsureConnAIChatDirs(connection.ID!);
            var connAIChatPath = GetScopedAIChatPath(connection.ID!, scope);

            var folders = new List<AIConversationFolderModel>();

            // A named scope that was never saved to has no directory yet, which yields an empty
            // list.
            if (!Directory.Exists(connAIChatPath))
            {
                return folders;
            }

            var directoryPaths = Directory.GetDirectories(connAIChatPath);

            foreach (var directoryPath in directoryPaths)
            {
                var folder = new AIConversationFolderModel
                {
                    FolderName = Path.GetFileName(directoryPath)
                };

                // Only top-level .json files count. Each is parsed on its own, so one unreadable
                // file is logged and skipped without losing the rest of the folder.
                var filePaths = Directory.GetFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly);

                foreach (var filePath in filePaths)
                {
                    try
                    {
                        var jsonContent = File.ReadAllText(filePath);
                        var conversation = JsonSerializer.Deserialize<AIConversationModel>(jsonContent, JsonOptions);

                        if (conversation != null)
                        {
                            folder.Conversations.Add(conversation);
                        }
                    }
                    catch (Exception e) 
                    {
                        AppDelegate.Logger($"Error reading JSON file {filePath}: {e.Message}");
                    }
                }

                if (folder.Conversations.Count > 0)
                {
                    folders.Add(folder);
                }
            }

            return folders;
        }

        public static void SaveConversation(Connection connection, AIConversationModel conversation, string scope = "")
        {
            // A conversation without an id is treated as new: it gets a GUID id and a CreatedAt
            // stamp in round-trip ISO 8601 form, and that id also becomes its file name.
            if (string.IsNullOrEmpty(conversation.Id))
            {
                conversation.Id = Guid.NewGuid().ToString();
                conversation.CreatedAt = DateTime.Now.ToString("o");
            }

            EnsureConnAIChatDirs(connection.ID!);
            // Without an explicit folder, the conversation goes into a folder named after the
            // current local date in day, abbreviated month, year form.
            var folderName = !string.IsNullOrEmpty(conversation.Folder)
                ? conversation.Folder
                : DateTime.Now.ToString("dd MMM yyyy");

            var folderPath = Path.Combine(GetScopedAIChatPath(connection.ID!, scope), folderName);
            Directory.CreateDirectory(folderPath);
            var filePath = Path.Combine(folderPath, $"{conversation.Id}.json");

            try
            {
                var jsonContent = JsonSerializer.Serialize(conversation, JsonOptions);
                File.WriteAllText(filePath, jsonContent);
            }
            catch (Exception e)
            {
                AppDelegate.Logger($"Error saving conversation {conversation.Id}: {e.Message}");
            }
        }

        public static AIConversationModel? LoadConversationById(Connection connection, string folderName, string conversationId, string scope = "")
        {
            EnsureConnAIChatDirs(connection.ID!);
            var filePath = Path.Combine(Path.Combine(GetScopedAIChatPath(connection.ID!, scope), folderName),
                $"{conversationId}.json");

            // A missing file and a read or parse failure both yield null, so callers cannot tell
            // them apart.
            if (!File.Exists(filePath))
            {
                return null;
            }

            try
            {
                var jsonContent = File.ReadAllText(filePath);
                return JsonSerializer.Deserialize<AIConversationModel>(jsonContent, JsonOptions);
            }
            catch (Exception e)
            {
                AppDelegate.Logger($"Error loading conversation {conversationId}: {e.Message}");
                return null;
            }
        }

        public static void DeleteConversation(Connection connection, string folderName, string conversationId, string scope = "")
        {
            EnsureConnAIChatDirs(connection.ID!);
            var filePath = Path.Combine(Path.Combine(GetScopedAIChatPath(connection.ID!, scope), folderName),
                $"{conversationId}.json");

            try
            {
                // Deleting a conversation that is not there does nothing, and the folder directory
                // is kept even when it becomes empty.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                AppDelegate.Logger($"Error deleting conversation {conversationId}: {e.Message}");
            }
        }
    }
}
