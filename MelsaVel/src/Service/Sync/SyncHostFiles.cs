/*
 * Reads up to three TLS files named by the credentials and accepts each one only if it is
 * readable, at most 1 MiB, strict UTF-8 and free of NUL characters. Each accepted file is stored
 * under a fixed name, and its path is built under a caller-given prefix. ConnectionIssue checks
 * the password and the engine/mode pairing first, then runs the same read only to turn any failure
 * into a localized message, or returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Service.Sync
{
    internal static class SyncHostFiles
    {
        /// <summary>
        /// Slot i of TlsKeyPaths takes the name at index i; Take drops any paths after the third.
        /// </summary>
        private static readonly string[] TlsNames = new[] { "tls-key.pem", "tls-cert.pem", "tls-ca.pem" };
        /// <summary>
        /// Invalid bytes throw instead of being replaced, so the catch below turns them into the
        /// "not text" failure.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        private const int MaxTlsFileSize = 1048576;

        public static SyncResult<(List<SyncHostFile> Files, List<string> Paths)> TlsFiles(SyncCredentials credentials, string placeholder)
        {
            if (credentials.TlsMode == 1)
                return SyncResult<(List<SyncHostFile>, List<string>)>.Success((new List<SyncHostFile>(), new List<string>()));
            var files = new List<SyncHostFile>();
            var paths = new List<string>();
            var tlsPaths = credentials.TlsKeyPaths.Take(TlsNames.Length).ToList();
            for (var i = 0; i < tlsPaths.Count; i++)
            {
                var path = tlsPaths[i];
                // A skipped slot still adds "" to paths but nothing to files, so paths keeps one
                // entry per slot. A directory passes this check, but reading it fails.
                if (path.Length == 0 || !File.Exists(path) && !Directory.Exists(path))
                {
                    paths.Add("");
                    continue;
                }
                var name = Path.GetFileName(path);
                byte[] bytes = null;
                try { bytes = File.ReadAllBytes(path); } catch { }
                if (bytes is null || bytes.Length > MaxTlsFileSize)
                    return SyncResult<(List<SyncHostFile>, List<string>)>.Failure(new SyncError(string.Format(Localizer.Localized("Sync_host_tls_file_cant_be_read"), name)));
                string text = null;
                try { text = StrictUtf8.GetString(bytes); }
                catch (DecoderFallbackException) { }
                if (text is null || text.Contains("\0"))
                    return SyncResult<(List<SyncHostFile>, List<string>)>.Failure(new SyncError(string.Format(Localizer.Localized("Sync_host_tls_file_not_text"), name)));
                files.Add(new SyncHostFile(TlsNames[i], text));
                // A placeholder of "/x" with i = 1 gives "/x/tls-cert.pem".
                paths.Add(placeholder + "/" + TlsNames[i]);
            }
            return SyncResult<(List<SyncHostFile>, List<string>)>.Success((files, paths));
        }

        public static string ConnectionIssue(SyncCredentials credentials, string host, SyncEngine engine)
        {
            if (credentials.Password.IndexOfAny(new[] { '\n', '\r' }) >= 0)
                return string.Format(Localizer.Localized("Sync_host_password_has_line_break"), host);
            if (engine == SyncEngine.MariaDB && credentials.TlsMode == 3)
                return string.Format(Localizer.Localized("Sync_host_mariadb_cant_verify_ca"), host);
            // The "/" prefix only fills paths, which are thrown away; only success or failure is
            // used.
            var tls = TlsFiles(credentials, "/");
            if (!tls.IsSuccess)
                return string.Format(Localizer.Localized("Sync_host_cant_use_for_connection"), host, tls.Error.Message);
            return null;
        }
    }
}
