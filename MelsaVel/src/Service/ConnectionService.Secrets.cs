/*
 * Keeps the credential file of connection secrets, the app passcode and AI vendors' API keys.
 * Every read and write goes through WithCredentialFile, which holds a process-wide lock and a
 * named mutex shared with other MelsaVel processes. ReadCredentialsLocked reads the file and falls
 * back to RecoverCredentialFileLocked's text when the file can't be read or decrypted. It also
 * rebuilds text that isn't XML when it can, then parses the result into an ApplicationCredential.
 * Each save reads the whole file again under the same lock, changes one part and writes all of
 * ApplicationCredential.Text back, or stops when the read wasn't complete. The passcode is cached
 * in static fields after its first read, and passwords kept for this session fill in secrets the
 * file lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MelsaVel.Libraries;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Everything of the credential file: it holds the connections' passwords, keys and safe
    /// modes (one &lt;connection&gt; element each, the values Base64), the app's passcode and the
    /// AI vendors' API keys, as one XML text encrypted with the master password of this PC.
    /// </summary>
    internal partial class ConnectionService
    {
        /// <summary>The content of the credential file.</summary>
        private sealed class ApplicationCredential
        {
            /// <summary>
            /// ParseCredentials adds one entry per connection element, so two elements with the
            /// same ID both stay in the list; readers pick one of them through LastCredential.
            /// </summary>
            public List<ConnectionCredential> ConnectionCredentials = new List<ConnectionCredential>();
            /// <summary>
            /// Null when the file holds no passcode element; Text then writes none, so
            /// SetPasscode(null) removes the passcode from the file.
            /// </summary>
            public TPPasscode Passcode;
            /// <summary>
            /// On read, any child element name of the API keys element is taken as it stands;
            /// SaveApiKey only ever stores names made by ApiKeyName.
            /// </summary>
            public Dictionary<string, string> ApiKeys = new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// Builds the plain XML that WriteCredentialsLocked encrypts: connection elements
            /// first, each one's own Credential text appended unchanged, then the passcode, then
            /// the API keys element, which is written even when it has no keys.
            /// </summary>
            public string Text
            {
                get
                {
                    var text = new StringBuilder("<connections>");
                    foreach (var credential in ConnectionCredentials) text.Append(credential.Credential);
                    if (Passcode != null)
                    {
                        // The passcode is escaped so characters such as '<' or '&' keep the text
                        // parsable; Delay is an int and needs no escaping, and a null passcode is
                        // written as an empty element.
                        text.Append('<').Append(PasscodeName).Append("><delay>").Append(Passcode.Delay)
                            .Append("</delay><passcode>").Append(SecurityElement.Escape(Passcode.Passcode ?? ""))
                            .Append("</passcode></").Append(PasscodeName).Append('>');
                    }
                    text.Append('<').Append(MELSAVEL_API_KEYS).Append('>');
                    foreach (var pair in ApiKeys)
                    {
                        // Values are escaped but element names are not, so a key name that isn't a
                        // valid XML name would make the whole text fail to parse; that is what
                        // ApiKeyName prevents.
                        text.Append('<').Append(pair.Key).Append('>').Append(SecurityElement.Escape(pair.Value ?? ""))
                            .Append("</").Append(pair.Key).Append('>');
                    }
                    // The closing tags match the opening ones written above, so an empty
                    // credential still gives a well-formed document with an empty keys element.
                    text.Append("</").Append(MELSAVEL_API_KEYS).Append("></connections>");
                    return text.ToString();
                }
            }
        }

        /// <summary>
        /// Shared by Text and ParseCredentials; renaming either element makes files already written
        /// lose their passcode or keys on the next read.
        /// </summary>
        internal const string PasscodeName = "local_passcode";
        internal const string MELSAVEL_API_KEYS = "melsavel_api_keys";

        // The current file and the two older formats it is upgraded from (ReadCredentialFileLocked).
        private static string masterPath => Constants.HomePath + "\\.tpcredentials";
        private static string newMasterPath => Constants.HomePath + "\\.tpcredential";
        private static string oldMasterPath => Constants.HomePath + "\\.credential";
        private const string KeptAsideSuffix = ".unreadable-";

        /// <summary>
        /// Taken before the named mutex, so threads of this process wait on each other here and the
        /// mutex then keeps other processes out.
        /// </summary>
        private static readonly object CredentialFileGate = new object();
        /// <summary>
        /// The Local\ prefix places the mutex in the current session's namespace, so MelsaVel
        /// processes in that session share it.
        /// </summary>
        private const string CredentialMutexName = @"Local\MelsaVel.CredentialFile";
        /// <summary>
        /// After this wait WithCredentialFile goes on without the mutex instead of failing.
        /// </summary>
        private static readonly TimeSpan CredentialMutexTimeout = TimeSpan.FromSeconds(10);
        /// <summary>True while the work running under WithCredentialFile may write the file.</summary>
        [ThreadStatic] private static bool mayWriteCredentialFile;
        /// <summary>
        /// Set once the user has been asked, so the question about an unreadable file comes at most
        /// once per run; nothing resets it.
        /// </summary>
        private static bool askedAboutUnreadableFile;

        // Connections made on this PC since the app started; their empty secrets are saved as such.
        private static readonly HashSet<string> ConnectionsCreatedOnThisPC = new HashSet<string>(StringComparer.Ordinal);

        // Passwords entered for this run only ("remember for this session"), by item key and secret.
        private static readonly object SessionSecretsLock = new object();
        private static readonly Dictionary<string, string> SessionSecrets = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Meaningful only while passcodeLoaded is true; null together with passcodeLoaded true
        /// means no passcode is set.
        /// </summary>
        private static TPPasscode passcode;
        private static bool passcodeLoaded;

        public enum DatabasePasswordMode
        {
            CUSTOM = 0,
            CMD = 3
        }

        #region The file

        /// <summary>
        /// Runs work on the credential file with this process's and every other MelsaVel
        /// process's hands off it. Work that reads only (writes false) never writes, not even a
        /// copy put back in place.
        /// </summary>
        private static T WithCredentialFile<T>(Func<T> work, bool writes)
        {
            lock (CredentialFileGate)
            {
                // A handle to the named mutex is opened on each call and disposed when the work is
                // done.
                using (var mutex = new Mutex(false, CredentialMutexName))
                {
                    bool entered;
                    // An abandoned mutex, left held by a process that ended, is still acquired by
                    // this thread, so it counts as entered and is released below.
                    try { entered = mutex.WaitOne(CredentialMutexTimeout); }
                    catch (AbandonedMutexException) { entered = true; }
                    // On timeout the work still runs; only entered decides whether ReleaseMutex is
                    // called, since releasing a mutex this thread doesn't own throws.
                    if (!entered) AppDelegate.LogFile("The credential file is busy in another window; it is used anyway");
                    // Saved and restored rather than cleared, so a WithCredentialFile call nested
                    // inside another gives the outer work back its own setting.
                    var previous = mayWriteCredentialFile;
                    mayWriteCredentialFile = writes;
                    try
                    {
                        return work();
                    }
                    finally
                    {
                        mayWriteCredentialFile = previous;
                        // ReleaseMutex has to run on the thread that waited; work() is
                        // synchronous, so it does.
                        if (entered) mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>Reads and parses the file; a file that can't be read is taken from its copy when one reads.</summary>
        private static CredentialRead ReadCredentialsLocked()
        {
            var read = new CredentialRead();
            var text = ReadCredentialFileLocked(read);
            // When the file couldn't be read or decrypted, RecoverCredentialFileLocked's text
            // takes its place; when that gives null, the read is returned with its flags set and
            // nothing parsed.
            if (read.ReadFailed || read.Undecryptable)
            {
                var recovered = RecoverCredentialFileLocked();
                if (recovered == null) return read;
                read.ReadFailed = false;
                read.Undecryptable = false;
                text = recovered;
            }
            else if (text.Length > 0)
            {
                // Text that isn't XML is first rebuilt by ParsableCredentialText, and only when
                // that fails is the recovered copy tried; with neither, the read is marked
                // unparsable.
                var parsable = ParsableCredentialText(text) ?? RecoverCredentialFileLocked();
                if (parsable == null)
                {
                    read.Unparsable = true;
                    return read;
                }
                text = parsable;
            }
            // Empty text skips parsing and leaves the credential as CredentialRead created it.
            if (text.Length > 0) ParseCredentials(text, read);
            return read;
        }

        private static void ParseCredentials(string text, CredentialRead read)
        {
            XElement root;
            try
            {
                // A parse failure here, for instance in recovered text, marks the whole read
                // unparsable, so the saving methods stop.
                root = XDocument.Parse(text).Root;
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Could not parse the credential file: " + ex.Message);
                read.Unparsable = true;
                return;
            }
            // Elements are matched by local name, and unknown ones are skipped; since Text
            // rebuilds the file only from the parsed parts, the next save drops them.
            foreach (var element in root.Elements())
            {
                if (element.Name.LocalName == "connection")
                {
                    // A missing ID becomes "" rather than null, and the entry is still kept.
                    var id = (string)element.Element("ID") ?? "";
                    try
                    {
                        read.Credential.ConnectionCredentials.Add(new ConnectionCredential(id)
                        {
                            DatabasePassword = Decoded(element, "EncodedDatabasePassword"),
                            ServerPassword = Decoded(element, "EncodedServerPassword"),
                            PrivateKeyPass = Decoded(element, "EncodedPrivateKeyPass"),
                            PrivateKeyData = Decoded(element, "EncodedPrivateKeyData"),
                            TlsKeyPassword = Decoded(element, "EncodedTlsKeyPassword"),
                            SafeMode = Number(element, "SafeMode"),
                            AdvancedSafeMode = Number(element, "AdvancedSafeMode"),
                            DatabasePasswordSaved = Number(element, "DatabasePasswordSaved") == 1,
                            ServerPasswordSaved = Number(element, "ServerPasswordSaved") == 1,
                        });
                    }
                    catch (Exception ex)
                    {
                        // A bad Base64 value makes Decoded throw; only this connection is left
                        // out, its ID goes to ElementErrors, and the other elements are still
                        // read.
                        AppDelegate.LogFile("Could not read the credentials of connection " + id + ": " + ex.Message);
                        read.ElementErrors.Add(id);
                    }
                }
                else if (element.Name.LocalName == PasscodeName)
                {
                    // A missing or non-numeric delay becomes 0.
                    int.TryParse((string)element.Element("delay"), out var delay);
                    read.Credential.Passcode = new TPPasscode((string)element.Element("passcode") ?? "", delay);
                }
                else if (element.Name.LocalName == MELSAVEL_API_KEYS)
                {
                    // A key name that appears twice keeps its last value; Value is the unescaped
                    // text.
                    foreach (var key in element.Elements()) read.Credential.ApiKeys[key.Name.LocalName] = key.Value;
                }
            }
        }

        private static string Decoded(XElement element, string name)
        {
            var value = (string)element.Element(name);
            // A missing and an empty element both give "", so no secret and an empty secret read
            // the same. Example: "cGFzcw==" becomes the four bytes of "pass", decoded as UTF-8.
            return string.IsNullOrEmpty(value) ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        private static int Number(XElement element, string name)
        {
            // Missing or non-numeric text gives 0, so the Saved flags above are true only for
            // exactly 1.
            return int.TryParse((string)element.Element(name), out var number) ? number : 0;
        }

        private static void WriteCredentialsLocked(ApplicationCredential credential)
        {
            // The whole text is written each time under the key from GetMasterCredentialPass; a
            // failed write is only logged and nothing is returned to the caller.
            if (!WriteCredential(credential.Text, masterPath, SystemService.GetMasterCredentialPass()))
                AppDelegate.LogFile("Could not write the credential file");
        }

        /// <summary>
        /// The text as XML can read it, or null. A passcode or API key written without escaping
        /// makes the text no XML; it is escaped again when there is exactly one way to read it
        /// (CredentialValueSplit).
        /// </summary>
        private static string ParsableCredentialText(string text)
        {
            // Connection elements are assumed well-formed, so only the tail after the last
            // </connection>, or after <connections> when there is none, is split again; that tail
            // holds the passcode and API keys.
            if (IsXml(text)) return text;
            var end = text.LastIndexOf("</connection>", StringComparison.Ordinal);
            // Example: text starting "<connections><local_passcode>" with no connection element
            // gives pos 13, the length of "<connections>".
            var pos = end >= 0 ? end + "</connection>".Length : (TextAt(text, 0, "<connections>") ? "<connections>".Length : -1);
            // With neither marker the text can't be placed, so it counts as unparsable.
            if (pos < 0) return null;
            var split = new CredentialValueSplit(text);
            split.Blocks(pos, text.Substring(0, pos));
            var result = split.Result;
            // The rebuilt text must itself parse; otherwise null is returned and the caller tries
            // the recovered copy.
            return result != null && IsXml(result) ? result : null;
        }

        private static bool IsXml(string text)
        {
            try
            {
                XDocument.Parse(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ordinal match of value at pos, false instead of throwing when pos is negative or value
        /// would run past the end. Example: for "&lt;connections&gt;x", pos 0 and
        /// "&lt;connections&gt;" match, pos 5 doesn't.
        /// </summary>
        internal static bool TextAt(string text, int pos, string value)
        {
            return pos >= 0 && pos + value.Length <= text.Length
                && string.CompareOrdinal(text, pos, value, 0, value.Length) == 0;
        }

        #endregion

        #region Connection credentials

        /// <summary>Fills in the connections' passwords, keys and safe modes from the credential file (and this session's passwords).</summary>
        public static async Task PopulateConnectionCredentialsAsync(List<Connection> list)
        {
            // Read only: the read runs off the calling thread with writes false.
            var outcome = await Task.Run(() => WithCredentialFile(ReadCredentialsLocked, false)).ConfigureAwait(false);
            // Before the user is asked, KeepCredentialFileCopyLocked runs under a writing lock;
            // when the answer is true, the file is read again and that outcome is used.
            if (outcome.NeedsAsking && !askedAboutUnreadableFile)
            {
                askedAboutUnreadableFile = true;
                WithCredentialFile(() => { KeepCredentialFileCopyLocked(); return true; }, true);
                if (await AskAboutUnreadableCredentialFileAsync().ConfigureAwait(false))
                    outcome = await Task.Run(() => WithCredentialFile(ReadCredentialsLocked, false)).ConfigureAwait(false);
            }
            foreach (var connection in list)
            {
                // Connections without an ID can't be matched to an entry and are left as they are.
                if (connection == null || string.IsNullOrWhiteSpace(connection.ID)) continue;
                // Stored values, empty ones included, replace the connection's own.
                var stored = LastCredential(outcome.Credential, connection.ID);
                if (stored != null)
                {
                    connection.DatabasePassword = stored.DatabasePassword;
                    connection.ServerPassword = stored.ServerPassword;
                    connection.PrivateKeyData = stored.PrivateKeyData;
                    connection.PrivateKeyPass = stored.PrivateKeyPass;
                    connection.TlsKeyPassword = stored.TlsKeyPassword;
                    connection.SafeMode = stored.SafeMode;
                    connection.AdvancedSafeMode = stored.AdvancedSafeMode;
                }
                // A password given for this session stands in for one the file doesn't hold.
                foreach (var secret in new[] { ConnectionSecret.Database, ConnectionSecret.Server })
                {
                    var held = SessionSecret(connection.Key, secret);
                    // The file's value wins; a session password fills in only a secret the stored
                    // entry doesn't hold.
                    if (held == null || HasSecret(stored, secret)) continue;
                    if (secret == ConnectionSecret.Database) connection.DatabasePassword = held;
                    else connection.ServerPassword = held;
                }
            }
        }

        /// <summary>
        /// Keeps the SSH key passphrase the user gave while connecting: on the connection, in the
        /// credential file, and in any open form of it.
        /// </summary>
        public static void UpdateSSHPrivateKeyPassphrase(Connection connection, string passphrase)
        {
            if (connection == null) return;
            connection.PrivateKeyPass = passphrase;
            // Not awaited: listeners below are told before the write is done, and the returned
            // task is dropped.
            _ = FlushConnectionCredentialAsync(connection);
            SSHPrivateKeyPassphraseChanged?.Invoke(connection, passphrase);
        }

        /// <summary>Writes the connection's passwords, keys and safe modes to the credential file, off the calling thread.</summary>
        public static Task FlushConnectionCredentialAsync(Connection connection)
        {
            // Without an ID there is no key for an entry, so nothing is written.
            if (connection == null || string.IsNullOrWhiteSpace(connection.ID)) return Task.CompletedTask;
            // Taken once on the calling thread, before the background work is queued, and handed
            // to both StoreSecret calls.
            var isNew = TakeCreatedOnThisPC(connection);
            return Task.Run(() => WithCredentialFile(() =>
            {
                var outcome = ReadCredentialsLocked();
                // A partial read is never written back: it would drop what couldn't be read.
                if (!outcome.IsComplete)
                {
                    AppDelegate.LogFile("Could not save the credentials of connection " + connection.ID + ": the credential file can't be read");
                    return false;
                }
                // stored stays null for a connection the file didn't hold, so StoreSecret can tell
                // a new entry from an existing one, while element always points at the entry being
                // changed.
                var stored = LastCredential(outcome.Credential, connection.ID);
                var element = stored;
                var changed = false;
                if (element == null)
                {
                    element = new ConnectionCredential(connection.ID);
                    outcome.Credential.ConnectionCredentials.Add(element);
                    changed = true;
                }
                changed |= StoreSecret(element, connection, ConnectionSecret.Database, isNew, stored);
                changed |= StoreSecret(element, connection, ConnectionSecret.Server, isNew, stored);
                // Null is stored as "", matching how Decoded reads a missing element, so null
                // against "" isn't counted as a change.
                var privateKeyData = connection.PrivateKeyData ?? "";
                var privateKeyPass = connection.PrivateKeyPass ?? "";
                var tlsKeyPassword = connection.TlsKeyPassword ?? "";
                if (element.PrivateKeyData != privateKeyData) { element.PrivateKeyData = privateKeyData; changed = true; }
                if (element.PrivateKeyPass != privateKeyPass) { element.PrivateKeyPass = privateKeyPass; changed = true; }
                if (element.TlsKeyPassword != tlsKeyPassword) { element.TlsKeyPassword = tlsKeyPassword; changed = true; }
                if (element.SafeMode != connection.SafeMode) { element.SafeMode = connection.SafeMode; changed = true; }
                if (element.AdvancedSafeMode != connection.AdvancedSafeMode) { element.AdvancedSafeMode = connection.AdvancedSafeMode; changed = true; }
                // The file is written only when something differs, so flushing an unchanged
                // connection causes no write.
                if (changed) WriteCredentialsLocked(outcome.Credential);
                return changed;
            }, true));
        }

        private static Task DeleteConnectionCredentialAsync(Connection connection)
        {
            // The ID is taken now, before the task runs, so a later change to the connection
            // doesn't alter which entry is removed.
            var id = connection.ID;
            return Task.Run(() => DiscardConnectionCredential(id));
        }

        private static Task DeleteConnectionCredentialsAsync(List<string> ids)
        {
            return Task.Run(() =>
            {
                foreach (var id in ids) DiscardConnectionCredential(id);
            });
        }

        /// <summary>Removes the credentials of every connection in the group, and in its groups.</summary>
        private static Task DeleteConnectionGroupCredentialAsync(ConnectionGroup group)
        {
            var ids = new List<string>();
            // Walks nested groups depth first; connections without an ID are left out.
            void Collect(ConnectionGroup parent)
            {
                foreach (var member in parent.Members)
                {
                    if (member is Connection connection && !string.IsNullOrWhiteSpace(connection.ID)) ids.Add(connection.ID);
                    else if (member is ConnectionGroup child) Collect(child);
                }
            }
            Collect(group);
            return DeleteConnectionCredentialsAsync(ids);
        }

        #endregion

        #region Passcode

        private static TPPasscode StoredPasscode()
        {
            // The first call reads the file and caches the result, null included, even when the
            // read wasn't complete; later calls read nothing until InitPasscodeAsync clears the
            // flag.
            if (!passcodeLoaded)
            {
                var outcome = WithCredentialFile(ReadCredentialsLocked, false);
                passcode = outcome.Credential.Passcode;
                passcodeLoaded = true;
            }
            return passcode;
        }

        /// <summary>Reads the passcode from the credential file again.</summary>
        public static Task InitPasscodeAsync()
        {
            // Runs synchronously on the calling thread; the returned task is already complete.
            passcodeLoaded = false;
            StoredPasscode();
            return Task.CompletedTask;
        }

        public static bool IsPasscodeEnabled => !string.IsNullOrEmpty(StoredPasscode()?.Passcode);

        public static string Passcode => StoredPasscode()?.Passcode;

        /// <summary>How long (in milliseconds) the app may stay in the background before it locks.</summary>
        public static int PasscodeDelay => StoredPasscode()?.Delay ?? 0;

        /// <summary>Sets the passcode; null or empty turns it off.</summary>
        public static void SavePasscode(string value)
        {
            // A new passcode keeps the current delay; with no passcode yet that is 0 from
            // PasscodeDelay.
            var delay = PasscodeDelay;
            SetPasscode(string.IsNullOrEmpty(value) ? null : new TPPasscode(value, delay));
        }

        public static void SavePasscodeDelay(int delay)
        {
            var current = StoredPasscode();
            // Without a passcode there is nothing to attach a delay to, so the call changes
            // nothing.
            if (current == null) return;
            SetPasscode(new TPPasscode(current.Passcode, delay));
        }

        private static void SetPasscode(TPPasscode value)
        {
            var saved = WithCredentialFile(() =>
            {
                var outcome = ReadCredentialsLocked();
                if (!outcome.IsComplete)
                {
                    AppDelegate.LogFile("Could not save the passcode: the credential file can't be read");
                    return false;
                }
                outcome.Credential.Passcode = value;
                WriteCredentialsLocked(outcome.Credential);
                return true;
            }, true);
            // The cache changes only when the save went through a complete read, so a passcode
            // that wasn't saved never shows as set.
            if (saved)
            {
                passcode = value;
                passcodeLoaded = true;
            }
        }

        #endregion

        #region API keys

        public static Task<string> GetApiKey(AIVendorModel vendor)
        {
            return Task.Run(() =>
            {
                var outcome = WithCredentialFile(ReadCredentialsLocked, false);
                // Gives "" for a null vendor or a missing key, never null; the file is read in
                // both cases.
                return vendor != null && outcome.Credential.ApiKeys.TryGetValue(ApiKeyName(vendor), out var key) ? key : "";
            });
        }

        /// <summary>Saves the vendor's API key; null or empty removes it.</summary>
        public static void SaveApiKey(AIVendorModel vendor, string apiKey)
        {
            if (vendor == null) return;
            // The result is dropped; a save that stops on an incomplete read is only logged.
            WithCredentialFile(() =>
            {
                var outcome = ReadCredentialsLocked();
                if (!outcome.IsComplete)
                {
                    AppDelegate.LogFile("Could not save an API key: the credential file can't be read");
                    return false;
                }
                var name = ApiKeyName(vendor);
                // Null or empty removes the key, so no key is ever stored empty.
                if (string.IsNullOrEmpty(apiKey)) outcome.Credential.ApiKeys.Remove(name);
                else outcome.Credential.ApiKeys[name] = apiKey;
                WriteCredentialsLocked(outcome.Credential);
                return true;
            }, true);
        }

        /// <summary>The vendor's ID as an XML element name: a letter or underscore first, then letters, digits, '_', '.' or '-'.</summary>
        private static string ApiKeyName(AIVendorModel vendor)
        {
            // Non-ASCII letters and digits become '_' too, so different IDs can share a name.
            // Example: "Open AI" gives "Open_AI", "1x" gives "_1x", and null or "" gives "_".
            var name = new string((vendor.Id ?? "").Select(c => char.IsLetterOrDigit(c) && c < 128 || c == '_' || c == '.' || c == '-' ? c : '_').ToArray());
            return name.Length == 0 || !(char.IsLetter(name[0]) || name[0] == '_') ? "_" + name : name;
        }

        #endregion
    }
}
