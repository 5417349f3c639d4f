/*
 * Finds, copies and deletes the data a connection keeps outside its stored record: credentials
 * through ConnectionService, plus four folders named after the connection ID under the history, AI
 * chat, metrics and temporary roots. Folders builds those paths, and Clone and Discard both use
 * it, so both act on the same four locations in the same order. Each step catches and logs its own
 * failure, so one failing credential, path or file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// The data a connection keeps outside of its stored record: saved credentials and its history, AI chat,
    /// metrics and temporary folders.
    /// </summary>
    internal static class ConnectionDeviceData
    {
        /// <summary>
        /// Returns either all four paths, in a fixed order that Clone relies on to pair source and
        /// target, or an empty list when the ID cannot be used as a folder name.
        /// </summary>
        public static IReadOnlyList<string> Folders(string id)
        {
            if (!IsFolderName(id))
            {
                return new List<string>();
            }

            return new List<string>
            {
                Path.Combine(HistoryService.HistoryPath(), id),
                Path.Combine(MelsaVel.Libraries.Constants.HomePath + "\\Data\\AIChat", id),
                Path.Combine(SystemService.GetMetricsPath("Metrics"), id),
                Path.Combine(HistoryService.TmpPath(), id)
            };
        }

        public static void Clone(string oldID, string newID)
        {
            // Equal IDs would copy each folder onto itself, so they return without doing anything,
            // as blank IDs do.
            if (string.IsNullOrWhiteSpace(oldID) || string.IsNullOrWhiteSpace(newID) || oldID == newID)
            {
                return;
            }

            try
            {
                // Credentials are copied before the folders, and a failure here is logged without
                // stopping the folder copy.
                ConnectionService.CloneConnectionCredential(oldID, newID);
            }
            catch (Exception e)
            {
                AppDelegate.LogFile("Failed to copy the credentials of connection " + oldID + " to " + newID + ": " + e.Message);
            }

            IReadOnlyList<string> from, to;
            try
            {
                from = Folders(oldID);
                to = Folders(newID);
            }
            catch (Exception e)
            {
                AppDelegate.LogFile("Failed to copy the folders of connection " + oldID + " to " + newID + ": " + e.Message);
                return;
            }

            // Counts differ only when one ID is not a valid folder name, so no folder is copied;
            // for example, Clone("a", "b/c") gives 4 paths against 0, while the credentials were
            // still cloned.
            if (from.Count != to.Count)
            {
                return;
            }

            for (var i = 0; i < from.Count; i++)
            {
                try
                {
                    // A missing source is skipped, and a target that already exists as a folder or
                    // file is left alone, so cloning never merges into or overwrites data the new
                    // ID already has.
                    if (!Directory.Exists(from[i]) || Directory.Exists(to[i]) || File.Exists(to[i]))
                    {
                        continue;
                    }

                    CopyFolder(from[i], to[i]);
                }
                catch (Exception e)
                {
                    AppDelegate.LogFile("Failed to copy " + from[i] + " to " + to[i] + ": " + e.Message);
                }
            }
        }

        public static void Discard(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            try
            {
                // Credentials are removed first, and their failure does not keep the folders from
                // being deleted.
                ConnectionService.DiscardConnectionCredential(id);
            }
            catch (Exception e)
            {
                AppDelegate.LogFile("Failed to remove the credentials of connection " + id + ": " + e.Message);
            }

            IReadOnlyList<string> folders;
            try
            {
                folders = Folders(id);
            }
            catch (Exception e)
            {
                AppDelegate.LogFile("Failed to remove the folders of connection " + id + ": " + e.Message);
                return;
            }

            foreach (var folder in folders)
            {
                try
                {
                    if (Directory.Exists(folder))
                    {
                        // Deletes recursively; a failure on one folder is logged and the other
                        // folders are still tried.
                        Directory.Delete(folder, true);
                    }
                }
                catch (Exception e)
                {
                    AppDelegate.LogFile("Failed to remove " + folder + ": " + e.Message);
                }
            }
        }

        private static bool IsFolderName(string id)
        {
            // Blank, "." and ".." would make Path.Combine resolve to the root itself or its parent
            // rather than a folder of its own.
            if (string.IsNullOrWhiteSpace(id) || id == "." || id == "..")
            {
                return false;
            }

            return id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Copies files without overwriting, then recurses into subfolders. Subfolders that are
        /// reparse points are skipped, so links are not followed into other trees. Each file or
        /// subfolder that fails is logged and skipped.
        /// </summary>
        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);

            foreach (var file in Directory.GetFiles(from))
            {
                var target = Path.Combine(to, Path.GetFileName(file));
                try
                {
                    File.Copy(file, target, false);
                }
                catch (Exception e)
                {
                    AppDelegate.LogFile("Failed to copy " + file + " to " + target + ": " + e.Message);
                }
            }

            foreach (var folder in Directory.GetDirectories(from))
            {
                var target = Path.Combine(to, Path.GetFileName(folder));
                try
                {
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    CopyFolder(folder, target);
                }
                catch (Exception e)
                {
                    AppDelegate.LogFile("Failed to copy " + folder + " to " + target + ": " + e.Message);
                }
            }
        }
    }
}
