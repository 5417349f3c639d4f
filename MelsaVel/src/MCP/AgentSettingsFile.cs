using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// An assistant's settings file, read and changed without disturbing anything in it that
    /// MelsaVel doesn't own.
    ///
    /// MelsaVel reads the file as a tree, puts its part in or takes it out, and writes the
    /// file back out. A file it can't parse, or whose shape it doesn't expect, is not changed
    /// at all: it throws, and thrown, it didn't write either.
    /// </summary>
    public sealed class AgentSettingsFile
    {
        /// <summary>
        /// The ways an entry can be written, one per kind of assistant.
        /// </summary>
        public enum Style
        {
            /// <summary>command, plus args.</summary>
            Plain,

            /// <summary>type "stdio", command, and args.</summary>
            Stdio,

            /// <summary>type "local", command, args, and tools listing *.</summary>
            Local,

            /// <summary>
            /// type "local", one command array that is the executable followed by its
            /// arguments, and enabled true.
            /// </summary>
            CommandArray,
        }

        /// <summary>
        /// The thing that stopped MelsaVel reading or writing the settings file - so the
        /// assistant can say, in its own words, what you do about that.
        ///
        /// You want a type of its own rather than any old exception: the message is what the
        /// user reads, the kind is what the caller does about it, and putting both in the
        /// one type keeps the two from drifting apart.
        /// </summary>
        public sealed class Problem : Exception
        {
            /// <summary>
            /// Why MelsaVel stopped.
            /// </summary>
            public enum ProblemKind
            {
                /// <summary>It could not be parsed as plain JSON - as when it has comments.</summary>
                NotJSON,

                /// <summary>It is JSON in a shape this file is not - not an object at the top level, or servers not kept as an object.</summary>
                Unexpected,

                /// <summary>It could not be read at all - it is not a file, it could not be opened for reading, it is too large to be a settings file, or it could not be read through to the end.</summary>
                Unreadable,

                /// <summary>It could not be written.</summary>
                Unwritable,
            }

            /// <summary>Why MelsaVel stopped.</summary>
            public ProblemKind Kind { get; }

            /// <summary>The settings file, named the way the user would name it.</summary>
            public string Path { get; }

            /// <summary>The operating system's own words for an unreadable or unwritable file, or null.</summary>
            public string Reason { get; }

            /// <summary>
            /// The message is built before the properties are set, so Describe must take everything
            /// it needs as arguments rather than read Kind, Path or Reason.
            /// </summary>
            internal Problem(ProblemKind kind, string path, string reason = null) : base(Describe(kind, path, reason))
            {
                Kind = kind;
                Path = path;
                Reason = reason;
            }

            // The sentence the user reads, in the application's language: the path is first
            // because it is the thing the user came looking at, and the reason last, as the
            // operating system gave it.
            //
            // English stays when there is no translation.
            private static string Describe(ProblemKind kind, string path, string reason)
            {
                switch (kind)
                {
                    case ProblemKind.NotJSON:
                        // The NotJSON and Unexpected sentences have no {1}; the null reason passed
                        // for them is never shown.
                        return Format("MCP_Settings_not_json", "MelsaVel can't change {0}: it isn't plain JSON, as when it has comments. Add MelsaVel to it by hand, as Manual Setup shows.", path, null);
                    case ProblemKind.Unexpected:
                        return Format("MCP_Settings_unexpected", "MelsaVel can't change {0}: its servers aren't kept as MelsaVel expects. Add MelsaVel to it by hand, as Manual Setup shows.", path, null);
                    case ProblemKind.Unreadable:
                        // A null reason becomes an empty string, so the sentence ends after the
                        // colon rather than printing nothing in its place.
                        return Format("MCP_Settings_unreadable", "MelsaVel can't read {0}: {1}", path, reason ?? string.Empty);
                    default:
                        return Format("MCP_Settings_unwritable", "MelsaVel can't write {0}: {1}", path, reason ?? string.Empty);
                }
            }

            private static string Format(string key, string english, string path, string reason)
            {
                // Localize already falls back to English for a missing or blank translation; the
                // try below covers a translation that exists but is malformed.
                string format = Localize(key, english);

                // If the translation dropped a placeholder or inserted a nonsense one, use
                // English rather than let a FormatException replace the problem itself.
                try
                {
                    return string.Format(format, path, reason);
                }
                catch (FormatException)
                {
                    return string.Format(english, path, reason);
                }
            }
        }

        /// <summary>Files this large are not settings files, and reading one would strain memory rather than answer a question.</summary>
        private const long MaxFileSize = 64L * 1024 * 1024;

        /// <summary>The indentation a file that has nothing yet to copy from is written with.</summary>
        private const string DefaultIndent = "  ";

        /// <summary>UTF-8 without a byte-order mark; a mark the file already had is written back separately.</summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>The settings file, as the surrounding code names it.</summary>
        public string File { get; }

        /// <summary>The top-level key under which the servers sit.</summary>
        public string Key { get; }

        /// <summary>The way this client writes an entry.</summary>
        public Style EntryStyle { get; }

        public AgentSettingsFile(string file, string key, Style style)
        {
            File = file ?? throw new ArgumentNullException(nameof(file));
            Key = key ?? throw new ArgumentNullException(nameof(key));
            EntryStyle = style;
        }

        /// <summary>
        /// The path as the user should read it.
        ///
        /// You want the user's folder carved into "~": it is wider than it needs to be and
        /// says nothing new. A file outside the user's folder keeps the path it was given,
        /// because there is no tilde that means it.
        /// </summary>
        public string DisplayPath
        {
            get
            {
                // Only the display changes; File itself is never rewritten, so reads and writes
                // keep the exact path given.
                string path = File;
                string home;

                try
                {
                    home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                }
                catch (Exception)
                {
                    return path;
                }

                if (string.IsNullOrEmpty(home))
                {
                    return path;
                }

                // Trimming a trailing separator matters for a profile reported as "C:\Users\x\":
                // without it the separator check below would look one character too far and miss
                // every file under it.
                home = home.TrimEnd('\\', '/');
                if (home.Length == 0)
                {
                    return path;
                }

                if (string.Equals(path, home, StringComparison.OrdinalIgnoreCase))
                {
                    return "~";
                }

                // The separator check is what keeps a sibling folder whose name merely begins
                // with the home folder's name from being shortened: the path has to start with
                // the home folder followed by a separator. Either separator is accepted.
                if (path.Length > home.Length + 1
                    && path.StartsWith(home, StringComparison.OrdinalIgnoreCase)
                    && (path[home.Length] == '\\' || path[home.Length] == '/'))
                {
                    // The tilde form always uses a backslash, even when the path itself used a
                    // forward slash after the home folder.
                    return "~\\" + path.Substring(home.Length + 1);
                }

                return path;
            }
        }

        /// <summary>
        /// What the assistant currently has for this server, in terms of how it starts.
        ///
        /// You want an answer even when the file doesn't exist or can't be read: a file
        /// MelsaVel can't say anything about is treated as a file that has no entry.
        /// </summary>
        public CodingAgentEntry Entry(string serverName, CodingAgentConfiguration expected)
        {
            byte[] data;

            try
            {
                // Read throws Problem for a directory, a device path or an oversized file; here
                // all of those, and any other failure, read as no entry.
                data = Read();
            }
            catch (Exception)
            {
                return CodingAgentEntry.Missing;
            }

            if (data == null)
            {
                return CodingAgentEntry.Missing;
            }

            // Parse returns null for text that isn't plain JSON, which the null-conditional chain
            // turns into Missing rather than an exception.
            JSONTree tree = JSONTree.Parse(data);
            // Indexing a non-object tree is expected to give null here, so a top-level array or a
            // servers value that isn't an object also ends up Missing.
            JSONTree found = tree?[Key]?[serverName];

            // A kind check rather than a null check: an entry that is an array or a string
            // is not a thing the assistant can start.
            if (found == null || found.Kind != JSONTree.TreeKind.Object)
            {
                return CodingAgentEntry.Missing;
            }

            if (expected == null)
            {
                // An entry exists but we weren't given the shape to compare it to.
                return CodingAgentEntry.Current;
            }

            return Runs(expected, found) ? CodingAgentEntry.Current : CodingAgentEntry.Outdated;
        }

        /// <summary>
        /// Writes the entry, or removes it when the configuration is null, and writes nothing
        /// at all when neither needs anything.
        /// </summary>
        public void Set(string serverName, CodingAgentConfiguration configuration)
        {
            if (serverName == null)
                throw new ArgumentNullException(nameof(serverName));

            // Every error this throws names the file, as the user should read it.
            string name = DisplayPath;

            JSONTree root;
            string indent = DefaultIndent;
            bool endsWithNewline = true;
            bool hadBom = false;

            // Read errors are not caught here: an unreadable file stops Set before anything is
            // written, so nothing of the user's is lost.
            byte[] data = Read();

            if (data == null)
            {
                // Nothing to remove from a file that isn't there.
                if (configuration == null)
                {
                    return;
                }

                root = JSONTree.Object();
            }
            else
            {
                // The mark is stripped from the parse input's start offset and put back on write,
                // so a file that had one keeps it and one that didn't never gains it.
                hadBom = JSONTree.StartsWith(data, JSONTree.ByteOrderMark);
                int start = hadBom ? JSONTree.ByteOrderMark.Length : 0;

                if (IsBlank(data, start))
                {
                    // An empty file has nothing of theirs to keep, so it starts as an empty object.
                    if (configuration == null)
                    {
                        return;
                    }

                    root = JSONTree.Object();
                }
                else
                {
                    root = JSONTree.Parse(data);

                    if (root == null)
                    {
                        throw new Problem(Problem.ProblemKind.NotJSON, name);
                    }

                    // A settings file is one object; an array or a string at the top level is
                    // something this code has no answer for.
                    if (root.Kind != JSONTree.TreeKind.Object)
                    {
                        throw new Problem(Problem.ProblemKind.Unexpected, name);
                    }

                    // The indentation is copied from the file so a rewrite changes only MelsaVel's
                    // entry, not the layout of every line; a file with no detectable indentation
                    // falls back to two spaces.
                    indent = JSONTree.Indentation(data) ?? indent;
                    // A new or blank file keeps the default of ending with a newline.
                    endsWithNewline = data.Length > 0 && data[data.Length - 1] == (byte)'\n';
                }
            }

            // A missing servers key is created fresh; one that exists is edited in place so its
            // other entries stay as they were.
            JSONTree servers = root[Key] ?? JSONTree.Object();

            // The servers key there but not an object is refused rather than replaced.
            if (servers.Kind != JSONTree.TreeKind.Object)
            {
                throw new Problem(Problem.ProblemKind.Unexpected, name);
            }

            if (configuration != null)
            {
                // Set replaces an existing entry of the same name whole, so fields a user added to
                // MelsaVel's own entry are not kept.
                servers.Set(serverName, EntryTree(configuration));
            }
            else if (servers[serverName] != null)
            {
                servers.Remove(serverName);
            }
            else
            {
                // Nothing there and asked to remove it is a no-op.
                return;
            }

            // Needed when servers was newly created above; for an existing object this sets the
            // same tree back.
            root.Set(Key, servers);

            // The whole file is re-serialised from the tree, so what survives of the user's
            // formatting is only what Text and the copied indentation keep.
            string text = root.Text(indent, 0);

            // A file that ended with a newline keeps one, and one that didn't doesn't get one
            // added.
            if (endsWithNewline)
            {
                text += "\n";
            }

            byte[] written = Utf8NoBom.GetBytes(text);
            byte[] bytes;

            if (hadBom)
            {
                bytes = new byte[JSONTree.ByteOrderMark.Length + written.Length];
                System.Buffer.BlockCopy(JSONTree.ByteOrderMark, 0, bytes, 0,
                                        JSONTree.ByteOrderMark.Length);
                System.Buffer.BlockCopy(written, 0, bytes, JSONTree.ByteOrderMark.Length,
                                        written.Length);
            }
            else
            {
                bytes = written;
            }

            Write(bytes);
        }

        /// <summary>
        /// The server entry MelsaVel asks this client to start itself with, as the JSON this
        /// client keeps.
        /// </summary>
        public JSONTree EntryTree(CodingAgentConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));

            // Built once before the switch; for CommandArray it is unused because that style folds
            // the arguments into the command array.
            JSONTree args = JSONTree.Array(configuration.Args.Select(JSONTree.String));

            switch (EntryStyle)
            {
                case Style.Plain:
                    return JSONTree.Object(
                        new JSONTree.Member("command", JSONTree.String(configuration.Command)),
                        new JSONTree.Member("args", args));

                case Style.Stdio:
                    return JSONTree.Object(
                        new JSONTree.Member("type", JSONTree.String("stdio")),
                        new JSONTree.Member("command", JSONTree.String(configuration.Command)),
                        new JSONTree.Member("args", args));

                case Style.Local:
                    return JSONTree.Object(
                        new JSONTree.Member("type", JSONTree.String("local")),
                        new JSONTree.Member("command", JSONTree.String(configuration.Command)),
                        new JSONTree.Member("args", args),
                        new JSONTree.Member("tools", JSONTree.Array(JSONTree.String("*"))));

                default:
                    // One command array rather than command plus args, and "enabled".
                    return JSONTree.Object(
                        new JSONTree.Member("type", JSONTree.String("local")),
                        new JSONTree.Member("command", JSONTree.Array(
                            new[] { configuration.Command }
                                .Concat(configuration.Args)
                                .Select(JSONTree.String))),
                        new JSONTree.Member("enabled", JSONTree.Bool(true)));
            }
        }

        /// <summary>
        /// Whether the entry starts the server the way this client writes it now, so an
        /// entry that predates a change is called Outdated rather than Current.
        /// </summary>
        private bool Runs(CodingAgentConfiguration expected, JSONTree server)
        {
            if (EntryStyle == Style.CommandArray)
            {
                // Command first, then arguments in order, which is exactly how EntryTree lays out
                // a CommandArray entry; the comparison depends on the two orders matching.
                var tokens = new List<string> { expected.Command };
                tokens.AddRange(expected.Args);

                // Anything but a command with every token in its order is outdated.
                var command = server["command"]?.Strings;

                return command != null && JSONTree.SameStrings(command, tokens);
            }

            JSONTree program = server["command"];

            // The command is compared ordinally, so a path differing only in letter case is
            // Outdated and gets rewritten.
            if (program == null
                || program.Kind != JSONTree.TreeKind.String
                || !string.Equals(program.StringValue, expected.Command, StringComparison.Ordinal))
            {
                return false;
            }

            // A missing "args" is the same as an empty one.
            JSONTree given = server["args"];
            // A present "args" that isn't an array of strings gives null here and the entry counts
            // as outdated, unlike a missing one.
            IReadOnlyList<string> args = given != null ? given.Strings : new string[0];

            return args != null && JSONTree.SameStrings(args, expected.Args);
        }
        /// <summary>
        /// Only whitespace after the optional byte-order mark counts; a file with just a mark and
        /// spaces is treated as empty.
        /// </summary>
        private static bool IsBlank(byte[] data, int start)
        {
            for (int i = start; i < data.Length; i++)
            {
                if (!JSONTree.IsWhitespace(data[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The user's language for this string, or English when there isn't one.
        ///
        /// You want the guard rather than Localize alone: Localize echoes the key back when
        /// a translation is missing, which is right for a label and wrong here - this is an
        /// error the user reads, and a key where the message should be is the failure told
        /// worse.
        /// </summary>
        private static string Localize(string key, string english)
        {
            string found;

            try
            {
                // Any exception from the lookup is treated like a missing translation, so the user
                // still gets the English message.
                found = Localizer.Localized(key);
            }
            catch (Exception)
            {
                found = key;
            }

            return string.IsNullOrWhiteSpace(found) || string.Equals(found, key, StringComparison.Ordinal)
                ? english
                : found;
        }

        /// <summary>The settings file not being a readable file - a directory, a device, or one too large - is the one unreadable that is worded its own way.</summary>
        private Problem NotASettingsFile()
        {
            return new Problem(Problem.ProblemKind.Unreadable, DisplayPath,
                               Localize("MCP_Settings_not_a_file", "it isn't a settings file."));
        }

        /// <summary>
        /// The file's whole contents - null when there is no file, which is an answer of its
        /// own rather than a failure.
        ///
        /// You want missing and unreadable to be different answers: one means "nothing to
        /// report", the other means the file is there and MelsaVel can't tell what is in it.
        /// </summary>
        private byte[] Read()
        {
            // Device-namespace paths are not settings files and are refused outright.
            string path = File;

            // "\\.\" paths name devices and pipes, and GLOBALROOT reaches the object namespace;
            // opening either could block or read something that is not a file.
            if (path.StartsWith(@"\\.\", StringComparison.Ordinal)
                || path.StartsWith(@"\\?\GLOBALROOT", StringComparison.OrdinalIgnoreCase))
            {
                throw NotASettingsFile();
            }

            try
            {
                // A directory is refused here rather than taken as a missing or empty file.
                if (Directory.Exists(path))
                {
                    throw NotASettingsFile();
                }

                // Shared for reading, writing and deleting, so an editor that has the file
                // open does not stop MelsaVel from reading it.
                using (var stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    long length = stream.Length;

                    // Refusing absurd sizes before allocating them.
                    if (length > MaxFileSize)
                    {
                        throw NotASettingsFile();
                    }

                    // Whatever the size said, keep reading until the end so a prefix is never
                    // returned as the file.
                    using (var buffer = new MemoryStream((int)length))
                    {
                        stream.CopyTo(buffer);

                        return buffer.ToArray();
                    }
                }
            }
            catch (Problem)
            {
                // Rethrown as is so the specific wording from NotASettingsFile isn't replaced by
                // the generic handler below.
                throw;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                // A settings file under a folder that is not there: no file, which is the
                // same answer as the file itself being absent.
                return null;
            }
            catch (NotSupportedException)
            {
                // FileStream throws NotSupportedException for paths such as ones with a colon
                // after the drive, which are not settings files either.
                throw NotASettingsFile();
            }
            catch (Exception ex)
            {
                throw new Problem(Problem.ProblemKind.Unreadable, DisplayPath, ex.Message);
            }
        }

        /// <summary>
        /// Puts the file's bytes where it is, beside itself first - so a reader never sees
        /// half a file, and a failure leaves the old one whole.
        ///
        /// You want the temporary file in the settings file's own folder, not in the user's
        /// temporary folder: the final move is what makes this atomic and it is only atomic
        /// within one volume.
        /// </summary>
        private void Write(byte[] data)
        {
            // Resolving first means a linked settings file has its target replaced, so the link
            // itself survives the rename.
            string path = ResolvingLinks(File);
            string folder, temporary;
            System.IO.FileStream stream;
            string error;
            bool keepTemporary;

            try
            {
                folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))
                         ?? throw new System.IO.IOException("The path has no folder.");
                System.IO.Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                throw new Problem(Problem.ProblemKind.Unwritable, DisplayPath, ex.Message);
            }

            // A dot-prefixed name with a random GUID, so it sits beside the file, never collides
            // with an earlier leftover, and CreateNew below cannot overwrite anything.
            temporary = System.IO.Path.Combine(folder,
                                               "." + System.IO.Path.GetFileName(path)
                                               + ".melsavel-" + Guid.NewGuid().ToString("D").ToUpperInvariant());

            try
            {
                stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew,
                                                  System.IO.FileAccess.Write, System.IO.FileShare.None);
            }
            catch (Exception ex)
            {
                throw new Problem(Problem.ProblemKind.Unwritable, DisplayPath, ex.Message);
            }

            error = null;

            try
            {
                using (stream)
                {
                    stream.Write(data, 0, data.Length);
                    // Flush empties the managed buffer into the file; it does not force the data
                    // onto disk.
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            keepTemporary = false;

            if (error == null)
            {
                // Recorded before the move so the failure branch can tell a file that vanished
                // during the replace from one that was never there.
                bool existed = System.IO.File.Exists(path);

                try
                {
                    TakePlace(temporary, path);
                }
                catch (Exception ex)
                {
                    error = ex.Message;

                    // The settings file was there and is gone while the temporary file is
                    // not: the temporary file is the only copy left, so it is kept and named.
                    keepTemporary = existed && !System.IO.File.Exists(path) && System.IO.File.Exists(temporary);
                }
            }

            if (error != null)
            {
                if (keepTemporary)
                {
                    // The temporary file's path is added to the message so the user can find the
                    // only surviving copy of their settings.
                    throw new Problem(Problem.ProblemKind.Unwritable, DisplayPath, error + " " + temporary);
                }

                try
                {
                    // Best effort; a leftover temporary file is preferable to hiding the write
                    // error behind a delete error.
                    System.IO.File.Delete(temporary);
                }
                catch (Exception)
                {
                }

                throw new Problem(Problem.ProblemKind.Unwritable, DisplayPath, error);
            }
        }

        /// <summary>
        /// The move with everything the file's owner chose left as it was: a settings file
        /// that is there is replaced, so its attributes and permissions stay its own - where
        /// there was no file there is nothing to keep.
        ///
        /// The read-only bit is cleared for the replace and goes back the way it was whether
        /// or not the replace landed.
        /// </summary>
        private static void TakePlace(string temporary, string target)
        {
            if (!System.IO.File.Exists(target))
            {
                // No existing file means nothing's attributes to keep, and File.Replace would fail
                // on a missing target.
                System.IO.File.Move(temporary, target);
                return;
            }
            System.IO.FileAttributes attributes = System.IO.File.GetAttributes(target);
            bool wasReadOnly = (attributes & System.IO.FileAttributes.ReadOnly) != 0;
            if (wasReadOnly)
            {
                // File.Replace refuses a read-only target, so the bit is lifted only for the
                // length of the replace.
                System.IO.File.SetAttributes(
                    target, attributes & ~System.IO.FileAttributes.ReadOnly);
            }

            try
            {
                // ignoreMetadataErrors lets the replace go through on volumes where the old file's
                // attributes or security can't be copied over.
                System.IO.File.Replace(temporary, target, null /* no backup name: nothing surprising kept on disk */ , ignoreMetadataErrors: true);
            }
            catch (Exception) when (!System.IO.File.Exists(target) && System.IO.File.Exists(temporary))
            {
                // The target is gone and the temporary file is still there: finish with a
                // plain move.
                System.IO.File.Move(temporary, target);
            }
            finally
            {
                if (wasReadOnly)
                {
                    try
                    {
                        // Re-read rather than the saved attributes: after a replace the target
                        // carries what Replace gave it, and only the read-only bit is restored on
                        // top.
                        System.IO.File.SetAttributes(
                            target, System.IO.File.GetAttributes(target)
                                    | System.IO.FileAttributes.ReadOnly);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The settings file's real path when it is itself a reparse point, as
        /// GetFinalPathNameByHandle reports it, so the write replaces the file the link points
        /// to rather than the link. Best effort: anything that can't be resolved keeps the
        /// path it was given.
        /// </summary>
        private static string ResolvingLinks(string path)
        {
            try
            {
                string full = System.IO.Path.GetFullPath(path);

                // A missing file or an ordinary one is returned as its full path without opening
                // anything.
                if (!System.IO.File.Exists(full)
                    || (System.IO.File.GetAttributes(full) & System.IO.FileAttributes.ReparsePoint) == 0)
                {
                    return full;
                }

                using (SafeFileHandle handle = NativeMethods.CreateFileW(
                           full, 0, NativeMethods.FileShareAll, System.IntPtr.Zero,
                           NativeMethods.OpenExisting, NativeMethods.FileFlagBackupSemantics, System.IntPtr.Zero))
                {
                    if (handle.IsInvalid)
                        return full;

                    var answer = new StringBuilder(1024);
                    uint length = NativeMethods.GetFinalPathNameByHandleW(handle, answer, (uint)answer.Capacity, 0);
                    // When the buffer is too small the call returns the size needed including the
                    // terminating null, so a second call at that size is enough.
                    if (length >= answer.Capacity)
                    {
                        // Longer than the assumed size: ask again at the size the call said.
                        answer = new StringBuilder((int)length + 1);
                        length = NativeMethods.GetFinalPathNameByHandleW(handle, answer, (uint)answer.Capacity, 0);
                    }
                    // Zero is failure; still too long means the path changed between the two
                    // calls, so the unresolved path is used.
                    if (length == 0 || length >= answer.Capacity)
                    {
                        return full;
                    }

                    return WithoutDevicePrefix(answer.ToString(0, (int)length));
                }
            }
            catch (System.Exception)
            {
                // A path that can't be resolved is written as it was given.
                return path;
            }
        }

        private static string WithoutDevicePrefix(string path)
        {
            string visible;
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                visible = @"\\" + path.Substring(8);
            }
            else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                visible = path.Substring(4);
            }
            else
            {
                return path;
            }

            // 260 is the classic MAX_PATH; a longer path keeps its "\\?\" prefix because without
            // it ordinary file calls would reject it.
            return visible.Length < 260 ? visible : path;
        }

        private static class NativeMethods
        {
            /// <summary>
            /// The zero term adds nothing; this is read, write and delete sharing, so opening the
            /// link never blocks other users of the file.
            /// </summary>
            public const uint FileShareAll = 0x00000000 | 0x00000001 | 0x00000002 | 0x00000004;

            public const uint OpenExisting = 3;

            public const uint FileFlagBackupSemantics = 0x02000000;

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern SafeFileHandle CreateFileW(
                string lpFileName, uint dwDesiredAccess, uint dwShareMode,
                System.IntPtr lpSecurityAttributes, uint dwCreationDisposition,
                uint dwFlagsAndAttributes, System.IntPtr hTemplateFile);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern uint GetFinalPathNameByHandleW(
                SafeFileHandle hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);
        }
    }
}
