/*
 * Keeps the encrypted file of per-connection passwords, along with its ".tmp" and ".bak" copies,
 * two older formats it migrates, and timestamped copies it moves aside. It also routes
 * connection-source calls to ConnectionSourceStore. Reads try each decryption key of this PC and
 * can fall back to the copies. Writes go to a temp file that is read back and verified before it
 * replaces the file, and the old file becomes the backup. Passwords held only for a session stay
 * in the SessionSecrets map and are kept out of the file. Calls that read or change file entries
 * wrap their work in WithCredentialFile, passing true from those that change it.
 */
using RNCryptor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Drivers.MicrosoftSQLServer;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    internal partial class ConnectionService
    {
        #region Credential base service

        /// <summary>
        /// Restores the credential text from the ".tmp" or ".bak" copy when the main file can't be
        /// used. Each copy must both decrypt and pass ParsableCredentialText, and the first that
        /// does is returned. Null means neither copy exists or neither is usable.
        /// </summary>
        private static string RecoverCredentialFileLocked()
        {
            // ".tmp" is tried before ".bak". WriteCredential leaves a ".tmp" behind only when a
            // write stops before its swap, so it holds the newest content, while ".bak" holds the
            // file as it was before the last swap. A half-written ".tmp" fails to decrypt or parse
            // and falls through to ".bak".
            foreach (string path in new[] { masterPath + ".tmp", masterPath + ".bak" })
            {
                if (!File.Exists(path)) continue;
                bool unreadable;
                string decrypted = DecryptCredentialFile(path, out unreadable);
                if (decrypted == null) continue;
                string text = ParsableCredentialText(decrypted);
                if (text == null) continue;
                AppDelegate.LogFile("The credential file was read from its copy " + Path.GetFileName(path));
                // Only where the credential file may be written: on the quit path it is read again and must find it there, and writing here opens a second write thread onto the file being written
                if (mayWriteCredentialFile) try
                {
                    // File.Copy without an overwrite flag throws when the target exists. So a main
                    // file that is present but unusable is first moved aside under a timestamp
                    // instead of being lost.
                    if (File.Exists(masterPath)) MoveCredentialFileAsideLocked(masterPath, KeptAsideStamp());
                    File.Copy(path, masterPath);
                    // The restored file gets the same Hidden flag that WriteCredential gives every
                    // file it writes.
                    File.SetAttributes(masterPath, File.GetAttributes(masterPath) | FileAttributes.Hidden);
                }
                catch (Exception ex) { AppDelegate.LogFile("Could not put the credential file back from its copy: " + ex.Message); }
                // The text is returned even when putting the file back failed, since the copy
                // itself was readable.
                return text;
            }
            return null;
        }

        // The file's text, decrypted with the first key of this PC that reads it. A file that can't be read or decrypted answers null
        private static string DecryptCredentialFile(string path, out bool readFailed)
        {
            // readFailed is true only when the bytes couldn't be read. A file that reads but that
            // no key decrypts answers null with readFailed still false, which lets callers tell
            // the two cases apart.
            readFailed = false;
            // The read can be refused while the app's other thread is still closing the file
            byte[] content = null;
            const int readAttempts = 8;
            // An IOException is retried while attempt is below 8, with a 250 ms sleep between
            // tries, so the file is read at most 9 times over about 2 seconds. The ninth
            // IOException, or any other exception at once, falls to the next catch.
            // FileNotFoundException is an IOException, so a file that vanished is retried too.
            for (int attempt = 0; ; attempt++) try
            {
                content = File.ReadAllBytes(path);
                break;
            }
            catch (IOException readError) when (attempt < readAttempts)
            {
                if (attempt == 0) AppDelegate.LogFile("Could not read master file content " + readError.Message + "; trying again");
                Thread.Sleep(250);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Could not read master file content " + ex.Message);
                readFailed = true;
                return null;
            }
            // Keys are tried in order: the current master key, then the copy PasswordManager holds
            // if there is one, then this machine's default. The Contains checks keep each distinct
            // key only once, so if all three are equal a single decrypt is tried.
            var passes = new List<string> { SystemService.GetMasterCredentialPass() };
            var copy = PasswordManager.GetCredentialPasswordCopy();
            if (copy != null && !passes.Contains(copy)) passes.Add(copy);
            var machinePass = SystemService.GetDefaultCredentialPassword();
            if (!passes.Contains(machinePass)) passes.Add(machinePass);
            foreach (var pass in passes) try
            {
                // A null result or a thrown error from one key moves on to the next key. The first
                // key that decrypts wins, and its bytes are decoded as UTF-8.
                var decrypted = new Decryptor().Decrypt(content, pass);
                if (decrypted != null) return Encoding.UTF8.GetString(decrypted);
            }
            catch (Exception ex) { AppDelegate.LogFile("Could not read encrypted content: " + ex.Message); }
            AppDelegate.LogFile("Could not read encrypted content with any key of this PC");
            return null;
        }

        #region Base read and write

        /// <summary>
        /// Answers the decrypted credential text, or "" with one of read's Missing, ReadFailed or
        /// Undecryptable flags set. Before reading, when writing is allowed and neither the file
        /// nor its ".tmp" and ".bak" copies exist, it migrates the older formats forward so the
        /// final read finds them under masterPath.
        /// </summary>
        private static string ReadCredentialFileLocked(CredentialRead read)
        {
            // Migration is skipped whenever a ".tmp" or ".bak" exists, so older files never take
            // the place of content those copies could restore.
            if (mayWriteCredentialFile && !File.Exists(masterPath) && !File.Exists(masterPath + ".tmp") && !File.Exists(masterPath + ".bak"))
            {
                // Oldest format first. A file that can't be read is kept aside as a ".unreadable-<time>" copy
                if (File.Exists(oldMasterPath) && !File.Exists(newMasterPath))
                {
                    // The oldest file is decrypted with StringCipher and the legacy key, then
                    // re-encrypted with that same legacy key into newMasterPath. The block below
                    // then carries it on to masterPath in the same call, so a file of the oldest
                    // format passes through both steps at once.
                    var oldPassword = SystemService.GetMasterCredentialPassLegacy();
                    var oldCiphertext = SystemService.ReadFile(oldMasterPath);
                    string plaintext = null;
                    try { if (oldCiphertext != null) plaintext = StringCipher.MDecrypt(oldCiphertext, oldPassword); }
                    catch (Exception ex) { AppDelegate.LogFile("Could not read the oldest credential file: " + ex.Message); }
                    // The old file always holds the same content, so it is removed once the new file is written
                    if (plaintext != null)
                    {
                        // If the write fails, the oldest file stays in place and is tried again on
                        // a later read. When its ciphertext couldn't be read at all, the file is
                        // neither removed nor moved aside.
                        if (WriteCredential(plaintext, newMasterPath, oldPassword)) DeleteCredentialFileLocked(oldMasterPath);
                    }
                    else if (oldCiphertext != null) MoveCredentialFileAsideLocked(oldMasterPath, KeptAsideStamp());
                }
                // Runs for a newMasterPath already present or just written above. That file holds
                // RNCryptor data under the legacy key and is written again to masterPath under
                // GetMasterCredentialPass.
                if (File.Exists(newMasterPath))
                {
                    var oldPassword = SystemService.GetMasterCredentialPassLegacy();
                    // A file that can't be read is kept aside as a copy, like the oldest format's
                    byte[] content = null;
                    byte[] plaintext = null;
                    // The Decryptor may answer null rather than throw; both outcomes leave
                    // plaintext null. content stays null only when the read itself failed, and in
                    // that case the file is left where it is rather than moved aside.
                    try { content = File.ReadAllBytes(newMasterPath); plaintext = new Decryptor().Decrypt(content, oldPassword); }
                    catch (Exception ex) { AppDelegate.LogFile("Could not read the older credential file: " + ex.Message); }
                    // The older file is removed once the file is written with the new password
                    if (plaintext != null)
                    {
                        var newPassword = SystemService.GetMasterCredentialPass();
                        if (WriteCredential(Encoding.UTF8.GetString(plaintext), masterPath, newPassword)) DeleteCredentialFileLocked(newMasterPath);
                    }
                    else if (content != null) MoveCredentialFileAsideLocked(newMasterPath, KeptAsideStamp());
                }
            }
            // A failed migration write leaves masterPath absent, so that case ends as Missing
            // here.
            if (File.Exists(masterPath))
            {
                var text = DecryptCredentialFile(masterPath, out var unreadable);
                if (text != null) return text;
                // unreadable comes from the byte read failing. Bytes that no key decrypts are
                // reported separately as Undecryptable below.
                if (unreadable)
                {
                    AppDelegate.LogFile("The credential content is empty");
                    read.ReadFailed = true;
                    return "";
                }
                AppDelegate.LogFile("Could not read the connection credentials");
                read.Undecryptable = true;
                return "";
            }
            AppDelegate.LogFile("Credential file does not exist");
            read.Missing = true;
            return "";
        }


        /// <summary>
        /// Escape is disabled, so the answer is one of the two buttons. Yes moves every credential
        /// file aside and answers true. No opens the log folder and shuts the app down, answering
        /// false.
        /// </summary>
        private static async Task<bool> AskAboutUnreadableCredentialFileAsync()
        {
            var result = await Alert.ShowAsync(
                "An error occurred reading the credential file. You can:\n\n" +
                "1. Reset all passwords, you will be required to enter all passwords again\n\n" +
                "2. Open logs file. Please send the log to support@vendor.example, we will help you find out the problem (the log file does not contains any password or sensitive content).",
                "Error",
                new AlertOption
                {
                    ButtonType = MessageBoxButton.YesNo,
                    OkTitle = "Reset all passwords",
                    OkWidth = 120,
                    NoTitle = "Open logs folder",
                    NoButtonMargin = new Thickness(0, 0, 128, 0),
                    AllowEscapeToDismiss = false,
                });
            if (result == MessageBoxResult.Yes)
            {
                RemoveCredential();
                return true;
            }
            else if (result == MessageBoxResult.No)
            {
                AppUtils.OpenContainingFolder(AppDelegate.LogPath);
                // Invoke runs Shutdown on the Application's dispatcher thread and waits for it.
                Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
            }
            return false;
        }
        #endregion
        #endregion

        /// <summary>
        /// True when the main file or either copy exists with at least one byte; zero-length files
        /// count as absent.
        /// </summary>
        internal static bool HasCredentialFile()
        {
            return new[] { masterPath, masterPath + ".tmp", masterPath + ".bak" }.Any(path => File.Exists(path) && new FileInfo(path).Length > 0);
        }

        /// <summary>
        /// Moves the main file, ".bak" and ".tmp" aside under one shared stamp so they sort
        /// together. MoveCredentialFileAsideLocked numbers any name that is already taken.
        /// </summary>
        private static void RemoveCredential()
        {
            WithCredentialFile(() =>
            {
                // Kept as a copy, like the unreadable files, so it isn't removed in silence
                var stamp = KeptAsideStamp();
                MoveCredentialFileAsideLocked(masterPath, stamp);
                MoveCredentialFileAsideLocked(masterPath + ".bak", stamp);
                MoveCredentialFileAsideLocked(masterPath + ".tmp", stamp);
                return true;
            }, true);
        }

        // A file that can't be read is kept past the read, next to itself with the time it was kept, like the older file formats
        private static void KeepCredentialFileCopyLocked()
        {
            // Copies rather than moves, so masterPath itself stays in place. The copy doesn't
            // overwrite: if a copy with the same stamp is already present, File.Copy throws and
            // the error is only logged.
            if (!File.Exists(masterPath)) return;
            var copyPath = masterPath + KeptAsideSuffix + KeptAsideStamp();
            try { File.Copy(masterPath, copyPath, false); AppDelegate.LogFile("The credential file was kept as " + Path.GetFileName(copyPath)); }
            catch (Exception ex) { AppDelegate.LogFile("Could not keep a copy of the credential file: " + ex.Message); }
        }

        private static string KeptAsideStamp()
        {
            // The stamp is UTC to the second, in the 15-character yyyyMMdd-HHmmss form. Two calls
            // within the same second give the same stamp, which MoveCredentialFileAsideLocked
            // numbers apart.
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        }

        // Kept past the file's own write-back, through a rename on the same drive
        private static void MoveCredentialFileAsideLocked(string path, string stamp)
        {
            if (!File.Exists(path)) return;
            // If path plus suffix plus stamp is taken, the loop tries the stamp with "-2", then
            // "-3", and so on until it finds a free name.
            var keptPath = path + KeptAsideSuffix + stamp;
            // Two kept copies of the same time are told apart with a number at the end
            for (int index = 2; File.Exists(keptPath); index++) keptPath = path + KeptAsideSuffix + stamp + "-" + index;
            try
            {
                // The kept name carries the suffix and stamp, so it never matches masterPath,
                // ".tmp" or ".bak". HasCredentialFile and RecoverCredentialFileLocked only look at
                // those three names, so they don't pick it up.
                File.Move(path, keptPath);
                AppDelegate.LogFile("The credential file " + Path.GetFileName(path) + " was kept as " + Path.GetFileName(keptPath));
            }
            catch (Exception ex)
            {
                // Failures are logged and shown without stopping the caller. The message is copied
                // to a local before the lambda, and BeginInvoke queues the alert on the UI thread
                // without waiting. With no Application.Current, the alert is skipped.
                AppDelegate.Logger($"Move file error: {ex.Message}");
                var message = ex.Message;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    Alert.ShowInMain(message, Localizer.Localized("Error"))));
            }
        }

        private static void DeleteCredentialFileLocked(string path)
        {
            // A missing file counts as already deleted. Errors are reported the same way as in
            // MoveCredentialFileAsideLocked.
            if (!File.Exists(path)) return;
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                AppDelegate.Logger($"Delete file error: {ex.Message}");
                var message = ex.Message;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    Alert.ShowInMain(message, Localizer.Localized("Error"))));
            }
        }

        /// <summary>
        /// Encrypts content with secret and writes it to path in three stages: a verified ".tmp",
        /// then a swap that turns the previous file into ".bak", then the Hidden flag. Answers
        /// false on any failure; if the failure comes before the swap, the file at path is left as
        /// it was.
        /// </summary>
        private static bool WriteCredential(string content, string path, string secret)
        {
            var tempPath = path + ".tmp";
            try
            {
                var encryptor = new Encryptor();
                var rawData = encryptor.Encrypt(Encoding.UTF8.GetBytes(content), secret);
                // Creates the folder on the first write; Create does nothing when the folder
                // already exists.
                new FileInfo(path).Directory?.Create();
                #region Cross write
                if (File.Exists(tempPath))
                {
                    // Attributes are reset first because File.Delete refuses a read-only file. A
                    // leftover ".tmp" comes from a write that never reached its swap.
                    File.SetAttributes(tempPath, FileAttributes.Normal);
                    File.Delete(tempPath);
                }
                // The temp copy stands in for the file until the swap below, and is read back first: only a file that decrypts is put in the file's place
                using (var fileStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // CreateNew fails if the ".tmp" reappeared, and FileShare.None keeps other
                    // readers out until the stream closes. WriteThrough plus Flush(true) push the
                    // bytes to disk before they are read back.
                    fileStream.Write(rawData, 0, rawData.Length);
                    fileStream.Flush(true);
                }
                // Reading back checks both that the bytes match and that secret decrypts them, so
                // the swap only ever installs a file the next read can open.
                var written = File.ReadAllBytes(tempPath);
                if (!written.SequenceEqual(rawData) || new Decryptor().Decrypt(written, secret) == null)
                {
                    AppDelegate.LogFile("Write credential error: the written file can't be read back");
                    File.Delete(tempPath);
                    return false;
                }
                // The previous file is kept as a copy under its own name, so a readable version is always between the file and the writing
                if (File.Exists(path))
                {
                    var backupPath = path + ".bak";
                    // Both the old ".bak" and the file lose Hidden and any other flags before the
                    // swap; the ".bak" and the file get Hidden back after it.
                    if (File.Exists(backupPath)) File.SetAttributes(backupPath, FileAttributes.Normal);
                    File.SetAttributes(path, FileAttributes.Normal);
                    // File.Replace puts the ".tmp" content at path and keeps the previous path as
                    // ".bak" in one call, overwriting any older ".bak". The true argument ignores
                    // errors while merging attributes and ACLs.
                    File.Replace(tempPath, path, backupPath, true);
                    File.SetAttributes(backupPath, File.GetAttributes(backupPath) | FileAttributes.Hidden);
                }
                else File.Move(tempPath, path);
                #endregion
                // This is set in both branches; on the Move branch the file is new and has no
                // Hidden flag yet.
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one raised after the swap, is logged and answered as
                // false.
                AppDelegate.LogFile("Write credential error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Notes the IDs of connections created in this run. A blank ID isn't noted, and the
        /// collection is guarded by locking on itself.
        /// </summary>
        internal static void NoteCreatedOnThisPC(Connection connection)
        {
            if (string.IsNullOrWhiteSpace(connection.ID)) return;
            lock (ConnectionsCreatedOnThisPC)
                ConnectionsCreatedOnThisPC.Add(connection.ID);
        }

        /// <summary>
        /// Remove both tests for the note and clears it, so a note is used up by the call that
        /// finds it.
        /// </summary>
        private static bool TakeCreatedOnThisPC(Connection connection)
        {
            if (string.IsNullOrWhiteSpace(connection.ID)) return false;
            lock (ConnectionsCreatedOnThisPC)
                return ConnectionsCreatedOnThisPC.Remove(connection.ID);
        }

        #region Remembered-password session shares
        /// <summary>
        /// Both secrets are checked for a held session value under from.Key; nothing happens when
        /// none is held or the target has no ID. The stored credential is read from the file once.
        /// Each held secret is then copied under to.Key only when IsSessionSecret still agrees. For
        /// example, a held Database value equal to from's current DatabasePassword, with no saved
        /// Database password in the file, is copied.
        /// </summary>
        internal static void CopySessionSecrets(Connection from, Connection to)
        {
            // The secrets shared with the sessions opened from the saved connection come along to the connection the new session is saved under
            var heldSecrets = new[] { ConnectionSecret.Database, ConnectionSecret.Server }
                .Where(secret => SessionSecret(from.Key, secret) != null).ToList();
            if (heldSecrets.Count == 0 || string.IsNullOrWhiteSpace(to.ID)) return;
            var fromCredential = StoredCredential(from.ID);
            foreach (var secret in heldSecrets)
            {
                // The held value is guarded once more, the credential file's own value isn't given away
                if (!IsSessionSecret(secret, from, fromCredential)) continue;
                var password = SessionSecret(from.Key, secret);
                if (password != null) KeepSessionSecret(to, secret, password);
            }
        }

        internal static void KeepSessionSecret(Connection connection, ConnectionSecret secret, string password)
        {
            // A later value for the same connection and secret replaces the earlier one.
            lock (SessionSecretsLock)
                SessionSecrets[SessionSecretKey(connection.Key, secret)] = password;
        }

        internal static bool HoldsSessionSecret(Connection connection, ConnectionSecret secret, string password)
        {
            // False when nothing is held; otherwise an ordinal, case-sensitive comparison with the
            // given password.
            var held = SessionSecret(connection.Key, secret);
            return held != null && held == password;
        }

        private static string SessionSecret(ConnectionItemKey key, ConnectionSecret secret)
        {
            // All access to the map goes through SessionSecretsLock, so reads and writes from
            // different threads don't overlap.
            lock (SessionSecretsLock)
                return SessionSecrets.TryGetValue(SessionSecretKey(key, secret), out var password) ? password : null;
        }

        private static void ForgetSessionSecret(ConnectionItemKey key, ConnectionSecret secret)
        {
            lock (SessionSecretsLock)
                SessionSecrets.Remove(SessionSecretKey(key, secret));
        }

        private static string SessionSecretKey(ConnectionItemKey key, ConnectionSecret secret)
        {
            // Makes one entry per connection key and secret, joined as "<key>|Database" or
            // "<key>|Server" from the enum names.
            return key.ToString() + "|" + secret.ToString();
        }
        #endregion

        internal static bool MissesSecret(Connection connection, ConnectionSecret secret)
        {
            // False when this PC doesn't keep the secret at all, since then it can't be missing.
            if (!KeepsSecretOnThisPC(connection, secret)) return false;
            return WithCredentialFile(() =>
            {
                var outcome = ReadCredentialsLocked();
                // Any read problem, or an error in this connection's own entry, also answers
                // false, so a missing secret is reported only when the file is known to lack it.
                // With no entry for the ID, HasSecret sees null and the secret counts as missing.
                if (outcome.ReadFailed || outcome.Undecryptable || outcome.Unparsable || outcome.ElementErrors.Contains(connection.ID)) return false;
                return !HasSecret(LastCredential(outcome.Credential, connection.ID), secret);
            }, false);
        }

        internal static void SaveSecret(string password, ConnectionSecret secret, Connection connection)
        {
            // A blank ID has no entry to store under, so nothing is saved and no session value is
            // forgotten.
            if (string.IsNullOrWhiteSpace(connection.ID)) return;
            // The kept value is the one in the file once this returns
            ForgetSessionSecret(connection.Key, secret);
            WithCredentialFile(() =>
            {
                var outcome = ReadCredentialsLocked();
                // An incomplete read stops here, so a file that read only in part is never written
                // back with entries lost.
                if (!outcome.IsComplete) { AppDelegate.LogFile("Could not save a password of connection " + connection.ID + ": the credential file can't be read"); return false; }
                // The last entry with this ID is changed, matching the entry every read here
                // takes. A connection with no entry gets a new one appended.
                var element = LastCredential(outcome.Credential, connection.ID);
                if (element == null)
                {
                    element = new ConnectionCredential(connection.ID);
                    outcome.Credential.ConnectionCredentials.Add(element);
                }
                if (secret == ConnectionSecret.Database)
                {
                    element.DatabasePassword = password;
                    element.DatabasePasswordSaved = true;
                }
                else
                {
                    element.ServerPassword = password;
                    element.ServerPasswordSaved = true;
                }
                WriteCredentialsLocked(outcome.Credential);
                return true;
            }, true);
        }
        #region Write credential

        /// <summary>
        /// Never for the "local" source or a blank ID. A database password needs mode 0 and a
        /// driver other than SQLite, DuckDB, MongoDB or BigQuery, and must not be SQL Server with
        /// Entra authentication. A server password needs IsOverSSH 1, IsUserPrivateKey 0 and server
        /// mode 0.
        /// </summary>
        private static bool KeepsSecretOnThisPC(Connection connection, ConnectionSecret secret)
            => connection.SourceID != "local"
               && !string.IsNullOrWhiteSpace(connection.ID)
               && (secret == ConnectionSecret.Database
                   ? connection.DatabasePasswordMode == 0
                   && !(connection.Driver() == SQLDriver.MicrosoftSQLServer && SSDatabase.IsEntraAuthenticationMode(connection.DatabaseUserRole))
                   && connection.Driver() != SQLDriver.SQLite
                   && connection.Driver() != SQLDriver.DuckDB && connection.Driver() != SQLDriver.MongoDB
                   && connection.Driver() != SQLDriver.BigQuery
                   : connection.IsOverSSH == 1 && connection.IsUserPrivateKey == 0 && connection.ServerPasswordMode == 0);

        // Writes the secret's state, and answers whether it changed
        private static bool StoreSecret(ConnectionCredential element, Connection connection,
            ConnectionSecret secret, bool isNew, ConnectionCredential stored)
        {
            // A password held only for the session leaves the entry untouched and reports no
            // change, so it never reaches the file.
            if (IsSessionSecret(secret, connection, stored)) return false;
            // In a mode StoresSecret rejects, the password is written as "". For example, database
            // mode 3 with password "x": StoresSecret is true, so "x" is stored and saved is true.
            // Mode 3 with an empty password falls to KeepsEmptySecret, which requires mode 0, so
            // saved is false.
            var password = StoresSecret(connection, secret) ? PasswordOf(connection, secret) : "";
            var saved = SavesSecret(connection, secret, isNew, stored);
            // changed is set only for fields that differ, so a call that finds the entry already
            // matching answers false.
            var changed = false;
            if (secret == ConnectionSecret.Database)
            {
                if (element.DatabasePassword != password) { element.DatabasePassword = password; changed = true; }
                if (element.DatabasePasswordSaved != saved) { element.DatabasePasswordSaved = saved; changed = true; }
            }
            else
            {
                if (element.ServerPassword != password) { element.ServerPassword = password; changed = true; }
                if (element.ServerPasswordSaved != saved) { element.ServerPasswordSaved = saved; changed = true; }
            }
            return changed;
        }

        private static bool SavesSecret(Connection connection, ConnectionSecret secret, bool isNew, ConnectionCredential stored)
        {
            var password = secret == ConnectionSecret.Database ? connection.DatabasePassword : connection.ServerPassword;
            // A non-empty password in a mode that stores it is always saved; an empty one is saved
            // only where KeepsEmptySecret allows.
            if (StoresSecret(connection, secret) && !string.IsNullOrEmpty(password)) return true;
            return KeepsEmptySecret(secret, connection, isNew, stored);
        }

        private static bool StoresSecret(Connection connection, ConnectionSecret secret)
            => secret == ConnectionSecret.Database
                ? connection.DatabasePasswordMode == 0 || connection.DatabasePasswordMode == 3
                : connection.ServerPasswordMode == 0;

        /// <summary>
        /// A null password is read as "", so a null password and an empty stored one compare equal
        /// in StoreSecret and IsSessionSecret.
        /// </summary>
        private static string PasswordOf(Connection connection, ConnectionSecret secret)
        {
            var password = secret == ConnectionSecret.Database ? connection.DatabasePassword : connection.ServerPassword;
            if (password == null) password = "";
            return password;
        }

        private static bool KeepsEmptySecret(ConnectionSecret secret, Connection connection, bool isNew, ConnectionCredential stored)
        {
            if (!KeepsSecretOnThisPC(connection, secret)) return false;
            // A new connection: empty is itself the value
            if (isNew) return true;
            // An existing connection keeps an empty value saved only if the file already marks it
            // saved, so an edit doesn't newly save an empty password.
            return HasSecret(stored, secret);
        }

        /// <summary>
        /// True only when a session value is held, it equals the connection's current password, and
        /// the file has no saved value for that secret.
        /// </summary>
        private static bool IsSessionSecret(ConnectionSecret secret, Connection connection, ConnectionCredential stored)
        {
            var sessionPassword = SessionSecret(connection.Key, secret);
            if (sessionPassword == null) return false;
            if (PasswordOf(connection, secret) != sessionPassword) return false;
            // The value the credential file holds is that secret's real one; a session value alone doesn't hide it
            return !HasSecret(stored, secret);
        }

        /// <summary>
        /// A missing entry has no secret saved.
        /// </summary>
        private static bool HasSecret(ConnectionCredential stored, ConnectionSecret secret)
        {
            if (stored == null) return false;
            return secret == ConnectionSecret.Database ? stored.DatabasePasswordSaved : stored.ServerPasswordSaved;
        }

        /// <summary>
        /// When the list holds more than one entry for an ID, the last matching entry wins; null
        /// when there is none.
        /// </summary>
        private static ConnectionCredential LastCredential(ApplicationCredential credential, string id)
            => credential.ConnectionCredentials.LastOrDefault(item => item.ID == id);

        /// <summary>
        /// Reads the file through WithCredentialFile with false. Answers null when the read is
        /// incomplete or the ID has no entry.
        /// </summary>
        private static ConnectionCredential StoredCredential(string id)
            => WithCredentialFile(() =>
            {
                var outcome = ReadCredentialsLocked();
                return outcome.IsComplete ? LastCredential(outcome.Credential, id) : null;
            }, false);
        #endregion

        /// <summary>
        /// Copies the last entry of oldID under newID, first removing every entry newID had.
        /// Nothing is written when the file reads incompletely or oldID has no entry.
        /// </summary>
        internal static void CloneConnectionCredential(string oldID, string newID)
        {
            WithCredentialFile(() =>
            {
                var outcome = ReadCredentialsLocked();
                if (!outcome.IsComplete) { AppDelegate.LogFile("Could not copy the credentials of connection " + oldID + " to " + newID + ": the credential file can't be read"); return false; }
                var oldCredential = LastCredential(outcome.Credential, oldID);
                if (oldCredential == null) return false;
                // One credential per ID, and the original is kept
                outcome.Credential.ConnectionCredentials.RemoveAll(item => item.ID == newID);
                outcome.Credential.ConnectionCredentials.Add(oldCredential.CopyWithID(newID));
                WriteCredentialsLocked(outcome.Credential);
                return true;
            }, true);
        }

        internal static void DiscardConnectionCredential(string id)
        {
            WithCredentialFile(() =>
            {
                var outcome = ReadCredentialsLocked();
                if (!outcome.IsComplete) { AppDelegate.LogFile("Could not remove the credentials of connection " + id + ": the credential file can't be read"); return false; }
                // RemoveAll takes every entry with the ID, duplicates included. The file is
                // written only when at least one entry was removed.
                if (outcome.Credential.ConnectionCredentials.RemoveAll(item => item.ID == id) == 0) return false;
                WriteCredentialsLocked(outcome.Credential);
                return true;
            }, true);
        }

        // Connections of the move that would land with the same ID as one already in the target source
        public static (IReadOnlyList<string> ConnectionIDs, IReadOnlyList<string> GroupIDs) MoveClashes(
            IReadOnlyList<string> connectionIDs, IReadOnlyList<string> groupIDs, string fromSourceID, string toSourceID)
            => ConnectionSourceStore.MoveClashes(connectionIDs, groupIDs, fromSourceID, toSourceID);

        // A move between two sources takes the moved ones to fresh IDs and reports the mapping
        public static ConnectionListMoveResult MoveConnectionListItems(IReadOnlyList<object> payload, string destinationSourceID,
            string destinationGroupID, int destinationConnectionIndex, int destinationGroupIndex, bool expandDestinationGroup,
            long expectedRevision, out IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames)
        {
            // renames is set up empty first, so every return path leaves it assigned; only
            // MoveAcross fills it.
            renames = new Dictionary<ConnectionItemKey, ConnectionItemKey>();
            // Only connections and groups move; anything else in the payload is dropped, and an
            // empty result means no change.
            var items = payload.Where(item => item is Connection || item is ConnectionGroup).ToList();
            if (items.Count == 0) return ConnectionListMoveResult.NoChange;
            var sources = items.Select(ListItemSourceID).Distinct().ToList();
            // One move touches one destination; items from two sources are two moves
            if (sources.Count != 1 || Source(destinationSourceID) == null) return ConnectionListMoveResult.NoChange;
            var fromSourceID = sources[0];
            // Within one source, "local" has its own move path and every other source moves
            // through the store. expectedRevision is passed on along each path.
            if (fromSourceID == destinationSourceID)
                return fromSourceID == "local"
                    ? MoveLocalConnectionListItems(items, destinationGroupID, destinationConnectionIndex, destinationGroupIndex, expandDestinationGroup, expectedRevision)
                    : ConnectionSourceStore.MoveWithin(items, fromSourceID, destinationGroupID,
                        destinationConnectionIndex, destinationGroupIndex, expandDestinationGroup, expectedRevision);
            return ConnectionSourceStore.MoveAcross(items, fromSourceID, destinationSourceID,
                destinationGroupID, destinationConnectionIndex, destinationGroupIndex, expandDestinationGroup, expectedRevision, out renames);
        }

        // A connection list file imports into the given source
        public static void ImportConnections(string fileName, string sourceID)
        {
            ImportConnectionsInto(fileName, sourceID);
        }

        public static void SortConnections(string sortBy, string sourceID)
        {
            // The "local" source uses the single-argument overload. Other sources need a non-empty
            // sort key and an existing source; otherwise nothing happens.
            if (sourceID == "local") { SortConnections(sortBy); return; }
            var key = SortKeyOf(sortBy);
            if (key.Length == 0 || Source(sourceID) == null) return;
            ConnectionSourceStore.Sort(sourceID, key);
        }

        // The group's icon lives in the source's folder
        public static bool SaveGroupIcon(ConnectionGroup group, byte[] image)
        {
            if (string.IsNullOrWhiteSpace(group.ID)) return false;
            // The group's source ID is first resolved through SourceIdOf; only "local" is handled
            // here.
            var sourceID = SourceIdOf(group.SourceID);
            if (sourceID != "local")
                return ConnectionSourceStore.SaveGroupIcon(sourceID, group.ID, image);
            // The icon file is named by the group ID alone inside LocalFolder(). The old file is
            // deleted first, so a null image removes the icon and still answers true.
            var path = LocalFolder() + "\\" + group.ID;
            try
            {
                if (File.Exists(path)) File.Delete(path);
                if (image != null) File.WriteAllBytes(path, image);
                return true;
            }
            catch (Exception ex) { AppDelegate.Logger("Save group icon failed: " + ex.Message); return false; }
        }

        public static void FlushSourceOverlay()
        {
            // Changed sources are written first, passing QuitWriteWait, and the overlay is flushed
            // after them.
            ConnectionSourceStore.FlushChangedSources(QuitWriteWait);
            ConnectionSourceOverlay.Flush();
        }

        #region Multiple sources

        // Raised after a background load lands the merged list; the UI rebinds on it
        public static event EventHandler SourcesChanged;

        public static IReadOnlyList<ConnectionSource> Sources
        {
            // Each query here takes ConnectionListLoadLock and then calls the store's Locked form,
            // so it doesn't run alongside other code holding that lock. AddSource, RemoveSource,
            // RenameSource and SetSourcePath call the store without taking the lock here.
            get { lock (ConnectionListLoadLock) return ConnectionSourceStore.SourcesLocked(); }
        }

        public static IReadOnlyList<ConnectionSourceInfo> SourceInfos()
        {
            lock (ConnectionListLoadLock) return ConnectionSourceStore.SourceInfosLocked();
        }

        public static ConnectionSource Source(string id)
        {
            lock (ConnectionListLoadLock) return ConnectionSourceStore.SourceLocked(id);
        }

        public static ConnectionSource AddSource(string path, string name)
        {
            return ConnectionSourceStore.AddSource(path, name);
        }

        public static void RemoveSource(string id)
        {
            ConnectionSourceStore.RemoveSource(id);
        }

        public static void RenameSource(string id, string name)
        {
            ConnectionSourceStore.RenameSource(id, name);
        }

        public static bool SetSourcePath(string id, string path)
        {
            return ConnectionSourceStore.SetSourcePath(id, path);
        }

        public static ConnectionSource SourceUsingFolder(string path, string exceptID = null)
        {
            lock (ConnectionListLoadLock) return ConnectionSourceStore.SourceUsingFolderLocked(path, exceptID);
        }

        public static string SourceIdOf(string itemSourceID)
        {
            lock (ConnectionListLoadLock) return ConnectionSourceStore.SourceIdOfLocked(itemSourceID);
        }

        public static ConnectionSourceStatus Status(string sourceID)
        {
            lock (ConnectionListLoadLock) return ConnectionSourceStore.StatusLocked(sourceID);
        }

        public static bool IsReadOnly(string sourceID)
        {
            lock (ConnectionListLoadLock) return ConnectionSourceStore.IsReadOnlyLocked(sourceID);
        }

        public static string FolderOf(string sourceID)
        {
            lock (ConnectionListLoadLock) return ConnectionSourceStore.FolderOfLocked(sourceID);
        }

        // Status of the live source and whether it refuses writes (read-only or unwritable), judged as the file stands now rather than from the last save's reports; the async form runs the check on a thread
        public static (ConnectionSourceStatus Status, bool ReadOnly) CurrentState(string sourceID)
        {
            return ConnectionSourceStore.CurrentState(sourceID);
        }

        public static Task<(ConnectionSourceStatus Status, bool ReadOnly)> CurrentStateAsync(string sourceID)
        {
            // Task.Run puts the check on a thread-pool thread, so the caller can await it instead
            // of blocking.
            return Task.Run(() => CurrentState(sourceID));
        }
        #endregion
    }
}
