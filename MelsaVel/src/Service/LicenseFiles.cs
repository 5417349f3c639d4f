/*
 * Locates, reads, writes and removes the license, key, policy and shared-ID files, either under
 * Constants.HomePath or in a MelsaVel folder under the common application data folder. Read, Write
 * and Remove take a LicenseLocation, and their Shared branch adds checks the User branch skips. On
 * read and write it refuses a reparse point standing in for the shared folder or the file, and a
 * written file gets a Users Modify rule. Read caps the size at MaxFileSize, Write truncates and
 * then writes, and Remove deletes or, in Shared, empties the file in place; each write ends by
 * marking the file hidden.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using MelsaVel.Libraries;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    public static class LicenseFiles
    {
        public const string KeyFileName = ".tplicensekey";

        public const string LicenseFileName = ".licensewindows";

        public const string PolicyFileName = ".tplicensepolicy";
        public const string SharedIDFileName = ".tbidwin";

        public static readonly string SharedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelsaVel");

        /// <summary>
        /// A license or a key is a short JSON document or a line of text. Something far past
        /// either is not one of ours.
        /// </summary>
        private const int MaxFileSize = 1 << 20;

        /// <summary>
        /// Only Shared maps to SharedFolder; every other location value resolves to
        /// Constants.HomePath.
        /// </summary>
        public static string Folder(LicenseLocation location)
        {
            if (location != LicenseLocation.Shared)
                return Constants.HomePath;
            return SharedFolder;
        }

        public static string PathOf(LicenseLocation location, string fileName)
        {
            return Path.Combine(Folder(location), fileName);
        }

        /// <summary>
        /// Throws when the shared folder or the target is a reparse point, or when IsLink can't
        /// read its attributes, since IsLink counts that as a link; the exception stops the caller
        /// before any handle is opened.
        /// </summary>
        private static void RefuseLink(string path)
        {
            if (IsLink(SharedFolder) || IsLink(path))
                throw new UnauthorizedAccessException("A link in place of a file of MelsaVel's: " + path);
        }

        /// <summary>
        /// Answers by trying rather than by reading access rules: an existing file is opened for
        /// writing and closed at once, leaving its content as it was; otherwise a uniquely named
        /// probe is created with CreateNew and DeleteOnClose, so it vanishes when the using block
        /// ends. A missing or linked shared folder, a linked file, or any IO or access error gives
        /// false.
        /// </summary>
        public static bool CanWriteShared(string path)
        {
            if (!Directory.Exists(SharedFolder) || IsLink(SharedFolder))
                return false;
            try
            {
                if (File.Exists(path))
                {
                    if (IsLink(path))
                        return false;
                    using (File.Open(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                    {
                        return true;
                    }
                }
                var probe = Path.Combine(SharedFolder, ".tpwrite-" + Guid.NewGuid().ToString("N"));
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the file doesn't exist, so callers can tell absence from an empty
        /// file; sharing ReadWrite and Delete lets other handles keep the file open during the
        /// read.
        /// </summary>
        public static byte[] Read(string path, LicenseLocation location)
        {
            if (!File.Exists(path))
                return null;
            if (location == LicenseLocation.Shared)
                RefuseLink(path);
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Anything over 1,048,576 bytes is rejected with an IOException before the buffer
                // is allocated.
                if (file.Length > MaxFileSize)
                    throw new IOException("Not a file of MelsaVel's: " + path);
                var bytes = new byte[file.Length];
                int n = 0;
                // Read may return fewer bytes than asked, so the loop repeats until the buffer is
                // full or the stream ends; if the file shrank from 100 to 60 bytes meanwhile, n
                // stops at 60 and only those bytes are copied out.
                while (n < bytes.Length)
                {
                    int read = file.Read(bytes, n, bytes.Length - n);
                    if (read <= 0)
                        break;
                    n += read;
                }
                if (n == bytes.Length)
                    return bytes;
                var actual = new byte[n];
                Array.Copy(bytes, actual, n);
                return actual;
            }
        }

        /// <summary>
        /// Writes a license file.
        /// </summary>
        public static void Write(byte[] data, string path, LicenseLocation location)
        {
            // User files go through SystemService.SafeWriteFile, and a false result becomes an
            // IOException; they get no access rule.
            if (location == LicenseLocation.User)
            {
                if (!SystemService.SafeWriteFile(data, path))
                    throw new IOException("Can't write " + path);
                Hide(path);
                return;
            }
            RefuseLink(path);
            // OpenOrCreate followed by SetLength(0) rewrites an existing file in place instead of
            // replacing it, so rules already on it stay; without the truncation a shorter license
            // would leave old bytes after its end. Flush(true) pushes the data through to disk
            // before the handle closes.
            using (var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                file.SetLength(0);
                file.Write(data, 0, data.Length);
                file.Flush(true);
            }
            // Lets accounts in Users rewrite or empty the shared file later; a failure here is
            // only logged and the write still stands.
            GrantUsersModify(path);
            Hide(path);
        }

        /// <summary>True when the file is gone, or can be emptied in place.</summary>
        public static bool Remove(string path, LicenseLocation location)
        {
            if (!File.Exists(path))
                return true;
            // A link in Shared is reported as removed and left untouched.
            if (location == LicenseLocation.Shared && IsLink(path))
                return true;
            try
            {
                // Clearing attributes first drops ReadOnly, which would otherwise make the delete
                // fail.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // In User a failed delete ends here; in Shared control falls through to emptying
                // the file.
                if (location == LicenseLocation.User)
                {
                    AppDelegate.Logger("Can't remove " + path + ": " + e.Message);
                    return false;
                }
            }
            try
            {
                // Emptying counts as removal, because StateAt reads a zero-length key file as
                // Removed: Parse finds neither a key nor a field in it.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    file.SetLength(0);
                    return true;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                AppDelegate.Logger("Can't remove " + path + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A path that doesn't exist isn't a link; any reparse point counts, and so does a path
        /// whose attributes can't be read, so doubt leads callers to refuse.
        /// </summary>
        private static bool IsLink(string path)
        {
            try
            {
                if (!File.Exists(path) && !Directory.Exists(path))
                    return false;
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Users get Modify, and nothing more. FullControl would let a user take ownership of the
        /// file and rewrite anything about it.
        /// </summary>
        private static void GrantUsersModify(string path)
        {
            try
            {
                // The rule is added to the file's existing descriptor and written back, so the
                // entries already there remain.
                var security = new FileInfo(path).GetAccessControl();
                var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify, AccessControlType.Allow));
                new FileInfo(path).SetAccessControl(security);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                AppDelegate.Logger("Can't share " + path + ": " + e.Message);
            }
        }

        /// <summary>The files are the application's, and are read by it rather than shown in a file manager.</summary>
        private static void Hide(string path)
        {
            try
            {
                // OR-ing in Hidden keeps the other attributes; a failure only leaves the file
                // visible.
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }
    }
}
