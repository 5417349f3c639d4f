/*
 * Downloads the JSON theme files from the themes folder of a public GitHub repository and parses
 * them into one map from theme key to that theme's string settings. ImportAsync validates the URL
 * and reference, then runs ImportSnapshotAsync under a two-minute overall deadline.
 * ImportSnapshotAsync reads the repository metadata, resolves the branch or tag to a commit SHA,
 * lists the themes folder at that SHA, and fetches every file from raw.githubusercontent.com at
 * the same SHA, so all files come from one snapshot. Each HTTP read goes through ReadTextAsync,
 * which applies its own 30-second timeout, a byte cap and strict UTF-8 decoding, and turns network
 * failures into user-facing exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVel {
    internal static class ThemeGitRepository {
        /// <summary>
        /// Caps both the number of .json files taken from the listing and the number of distinct
        /// theme keys after merging.
        /// </summary>
        private const int MaximumFiles = 128;
        /// <summary>
        /// Per-file limit of 512 KB, checked against the size in the listing and again as the
        /// download cap.
        /// </summary>
        private const int MaximumThemeBytes = 512 * 1024;
        /// <summary>
        /// Cap for the API responses: repository info, commit and directory listing.
        /// </summary>
        private const int MaximumMetadataBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Sum over all theme files, measured as UTF-8 bytes of the decoded text.
        /// </summary>
        private const int MaximumTotalThemeBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Emits no BOM and throws DecoderFallbackException on malformed bytes, which ReadTextAsync
        /// turns into InvalidDataException.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Rejects bad input with ArgumentException, reports its own deadline as TimeoutException,
        /// and lets cancellation by the caller surface as OperationCanceledException.
        /// </summary>
        public static async System.Threading.Tasks.Task<Dictionary<string, Dictionary<string, string>>> ImportAsync(
            string repositoryUrl,
            ThemeGitReferenceKind referenceKind,
            string requestedRef,
            System.Threading.CancellationToken cancellationToken) {
            string repository = GetRepositoryIdentity(repositoryUrl);
            if (referenceKind != ThemeGitReferenceKind.DefaultBranch &&
                referenceKind != ThemeGitReferenceKind.Branch &&
                referenceKind != ThemeGitReferenceKind.Tag) {
                throw new ArgumentException("Choose Default branch, Branch, or Tag.");
            }
            // Any typed reference is ignored here because the default branch is read from the API
            // later.
            if (referenceKind == ThemeGitReferenceKind.DefaultBranch) {
                requestedRef = null;
            }
            else if (requestedRef == null || string.IsNullOrWhiteSpace(requestedRef) ||
                requestedRef.Length > 255 || requestedRef.Any(char.IsControl)) {
                // Branch and tag names must be non-blank, at most 255 characters and free of
                // control characters; length is checked before trimming, so surrounding spaces
                // count.
                throw new ArgumentException(referenceKind == ThemeGitReferenceKind.Tag
                    ? "Enter a tag name."
                    : "Enter a branch name.");
            }

            using (System.Threading.CancellationTokenSource operation =
                System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                // Budget for the whole import, covering every request; each request also has its
                // own 30-second limit.
                operation.CancelAfter(TimeSpan.FromMinutes(2));
                try {
                    // The reference is trimmed only after validation.
                    return await ImportSnapshotAsync(repository, referenceKind, requestedRef?.Trim(),
                        operation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (!cancellationToken.IsCancellationRequested) {
                    // The filter lets cancellation by the caller propagate unchanged; only expiry
                    // of the linked deadline becomes a TimeoutException.
                    throw new TimeoutException("Downloading themes timed out. Please try again.");
                }
            }
        }

        internal static string GetRepositoryIdentity(string value) {
            Uri uri;
            if (value.Length > 2048 || !Uri.TryCreate(value.Trim(),
                UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase) ||
                !uri.IsDefaultPort ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment)) {
                throw new ArgumentException("Enter a public HTTPS GitHub repository URL, such as " +
                    "https://github.com/MelsaVel/MelsaVel-Themes.");
            }

            // Trimming slashes tolerates a trailing slash, so "/a/b/" gives ["a","b"]; a URL such
            // as /owner/name/tree/main has more than two segments and is rejected.
            string[] parts = uri.AbsolutePath.Trim('/').Split('/');
            if (parts.Length != 2) {
                throw new ArgumentException("Enter the repository URL only. Choose its branch or tag in Pull from.");
            }
            string owner = Uri.UnescapeDataString(parts[0]);
            string name = Uri.UnescapeDataString(parts[1]);
            // The ".git" suffix is removed before the name is validated.
            if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) {
                name = name.Substring(0, name.Length - 4);
            }
            // Owner is 1 to 39 letters, digits or hyphens starting with a letter or digit; name is
            // 1 to 100 of letters, digits, "_", "." or "-". The names "." and ".." are refused
            // because they would act as dot segments in the URLs built from this identity.
            if (!Regex.IsMatch(owner, "^[A-Za-z0-9][A-Za-z0-9-]{0,38}$") ||
                !Regex.IsMatch(name, "^[A-Za-z0-9_.-]{1,100}$") ||
                name == "." || name == "..") {
                throw new ArgumentException("The GitHub repository owner or name is invalid.");
            }

            // Lowercasing gives one identity for differently cased URLs; the allowed characters
            // pass through escaping unchanged.
            return Uri.EscapeDataString(owner.ToLowerInvariant()) + "/" +
                Uri.EscapeDataString(name.ToLowerInvariant());
        }

        private static async System.Threading.Tasks.Task<Dictionary<string, Dictionary<string, string>>>
            ImportSnapshotAsync(
                string repository,
                ThemeGitReferenceKind referenceKind,
                string requestedRef,
                System.Threading.CancellationToken cancellationToken) {
            string apiRoot = "https://api.github.com/repos/" + repository;
            JObject repositoryInfo = JObject.Parse(await ReadTextAsync(new Uri(apiRoot),
                MaximumMetadataBytes, "repository", cancellationToken).ConfigureAwait(false));
            // A missing "private" field is treated as public.
            if (repositoryInfo.Value<bool?>("private") ?? false) {
                throw new InvalidDataException("Only public GitHub repositories are supported.");
            }

            // The reference comes either from the API or from the user, so it is validated again
            // below.
            string gitRef = referenceKind == ThemeGitReferenceKind.DefaultBranch
                ? repositoryInfo.Value<string>("default_branch")
                : requestedRef;
            if (gitRef == null || string.IsNullOrWhiteSpace(gitRef)) {
                throw new InvalidDataException("GitHub did not return a default branch for this repository.");
            }
            if (gitRef.Length > 255 || gitRef.Any(char.IsControl)) {
                throw new InvalidDataException("GitHub returned an invalid branch name.");
            }

            // A fully qualified ref keeps a branch and a tag of the same name apart; it is escaped
            // as one path segment, so "refs/heads/main" becomes "refs%2Fheads%2Fmain".
            string commitReference = (referenceKind == ThemeGitReferenceKind.Tag ? "refs/tags/" : "refs/heads/") +
                gitRef;
            JObject commit = JObject.Parse(await ReadTextAsync(
                new Uri(apiRoot + "/commits/" + Uri.EscapeDataString(commitReference)),
                MaximumMetadataBytes, referenceKind == ThemeGitReferenceKind.Tag ? "tag" : "branch",
                cancellationToken).ConfigureAwait(false));
            // Every later URL uses this 40-hex-digit SHA instead of the ref, so pushes during the
            // import cannot mix files from different commits.
            string sha = commit.Value<string>("sha");
            if (sha == null || !Regex.IsMatch(sha, "^[a-fA-F0-9]{40}$")) {
                throw new InvalidDataException("GitHub did not return a valid commit for this branch or tag.");
            }

            // If themes is a file rather than a folder, the API returns an object, the cast below
            // gives null, and the import fails.
            JToken contents = JToken.Parse(await ReadTextAsync(
                new Uri(apiRoot + "/contents/themes?ref=" + sha), MaximumMetadataBytes,
                "themes folder", cancellationToken).ConfigureAwait(false));
            JArray entries = contents as JArray;
            if (entries == null) {
                throw new InvalidDataException("The repository must contain a themes folder with JSON theme files.");
            }
            // A listing of 1000 or more entries is refused rather than risking a partial import.
            if (entries.Count >= 1000) {
                throw new InvalidDataException("The themes folder contains too many entries to import completely.");
            }
            var themeFiles = new List<string>();
            // Entries that are not objects are skipped silently, as are directories, submodules
            // and names not ending in .json (ignoring case).
            foreach (JObject entry in entries.OfType<JObject>()) {
                cancellationToken.ThrowIfCancellationRequested();
                string name = entry.Value<string>("name");
                if (entry.Value<string>("type") != "file" || entry["submodule_git_url"]?.Type == JTokenType.String ||
                    name == null || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                // A kept name must be a single path segment whose path is exactly "themes/" plus
                // the name; a mismatch aborts the whole import rather than skipping the file.
                if (name.Length > 255 || name.IndexOfAny(new char[] { '/', '\\' }) >= 0 ||
                    name.Any(char.IsControl) || entry.Value<string>("path") != "themes/" + name) {
                    throw new InvalidDataException("GitHub returned an invalid theme file path.");
                }
                const long MaximumThemeLength = MaximumThemeBytes;
                // When size is missing, the nullable comparison is false, so only the download cap
                // applies.
                long? size = entry.Value<long?>("size");
                if (size > MaximumThemeLength) {
                    throw new InvalidDataException("Theme file " + name + " is larger than the 512 KB import limit.");
                }
                themeFiles.Add(name);
                // The count is checked after adding, so 128 files pass and the 129th throws.
                if (themeFiles.Count > MaximumFiles) {
                    throw new InvalidDataException("A repository can contain at most " + MaximumFiles +
                        " theme files per import.");
                }
            }
            if (themeFiles.Count == 0) {
                throw new InvalidDataException("No JSON theme files were found directly inside the themes folder.");
            }

            // Later files overwrite earlier keys; the ordinal sort below makes the winner the file
            // whose name sorts last.
            var imported = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            int totalBytes = 0;
            foreach (string name in themeFiles.OrderBy(name => name, StringComparer.Ordinal)) {
                cancellationToken.ThrowIfCancellationRequested();
                string json = await ReadTextAsync(new Uri(
                    "https://raw.githubusercontent.com/" + repository + "/" + sha + "/themes/" + Uri.EscapeDataString(name)),
                    MaximumThemeBytes, "theme file " + name, cancellationToken).ConfigureAwait(false);
                // The BOM has already been stripped, so it is not counted. Sixteen files of
                // exactly 512 KB total 8 MB and pass; one more byte fails.
                totalBytes += StrictUtf8.GetByteCount(json);
                if (totalBytes > MaximumTotalThemeBytes) {
                    throw new InvalidDataException("The theme files exceed the " + (MaximumTotalThemeBytes / (1024 * 1024)) +
                        " MB total import limit.");
                }
                cancellationToken.ThrowIfCancellationRequested();
                Dictionary<string, Dictionary<string, string>> themes;
                try {
                    themes = ThemeFileFormat.ParseImport(json);
                }
                catch (JsonException exception) {
                    // Parse errors are rethrown with the file name so the user can tell which file
                    // failed.
                    throw new InvalidDataException("Could not read theme file " + name + ": " + exception.Message, exception);
                }
                if (themes.Count == 0) {
                    throw new InvalidDataException("Theme file " + name + " does not contain an importable theme.");
                }
                foreach (var theme in themes) {
                    imported[theme.Key] = theme.Value;
                }
                // Counts distinct theme keys after merging, so a key repeated across files counts
                // once.
                if (imported.Count > MaximumFiles) {
                    throw new InvalidDataException("A repository can contain at most " + MaximumFiles +
                        " themes per import.");
                }
            }
            // Cancellation that arrives after the last file is still honored before returning.
            cancellationToken.ThrowIfCancellationRequested();
            return imported;
        }

        /// <summary>
        /// Performs one GET and returns the decoded body without a leading BOM.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> ReadTextAsync(
            Uri uri, int maximumBytes, string description,
            System.Threading.CancellationToken cancellationToken) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.UserAgent = "MelsaVel-Theme-Importer";
            // The API host gets the GitHub media type; the raw-content host gets plain JSON.
            request.Accept = uri.Host == "api.github.com" ? "application/vnd.github+json" : "application/json";
            // A 3xx response is not followed and, not being 200, fails as an error.
            request.AllowAutoRedirect = false;
            request.UseDefaultCredentials = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (System.Threading.CancellationTokenSource timeout =
                System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                // When this token fires, through this timeout or the caller, the registration
                // below aborts the request, which makes a pending call throw.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using (System.Threading.CancellationTokenRegistration cancellationRegistration =
                    timeout.Token.Register(request.Abort)) {
                    try {
                        using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false)) {
                            if (response.StatusCode != HttpStatusCode.OK) {
                                throw new InvalidDataException("GitHub could not load the " + description +
                                    " (HTTP " + (int)response.StatusCode + ").");
                            }
                            // ContentLength is -1 when unknown, so this passes and the streaming
                            // loop enforces the cap.
                            if (response.ContentLength > maximumBytes) {
                                throw new InvalidDataException("The " + description + " exceeds the import size limit.");
                            }
                            using (Stream stream = response.GetResponseStream())
                            using (var buffer = new MemoryStream()) {
                                if (stream == null) {
                                    throw new InvalidDataException("GitHub returned no content for the " + description + ".");
                                }
                                byte[] chunk = new byte[8192];
                                int read;
                                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, timeout.Token).ConfigureAwait(false)) > 0) {
                                    // The check runs before writing, so exactly maximumBytes is
                                    // accepted and one byte more fails; it counts decompressed
                                    // bytes.
                                    if (buffer.Length + read > maximumBytes) {
                                        throw new InvalidDataException("The " + description + " exceeds the import size limit.");
                                    }
                                    buffer.Write(chunk, 0, read);
                                }
                                // Invalid UTF-8 throws here and is reported by the
                                // DecoderFallbackException handler.
                                string text = StrictUtf8.GetString(buffer.ToArray());
                                return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
                            }
                        }
                    }
                    catch (WebException exception) {
                        // An abort surfaces as a WebException; cancellation by the caller is
                        // rethrown as OperationCanceledException, otherwise it is reported as a
                        // timeout.
                        if (timeout.IsCancellationRequested) {
                            cancellationToken.ThrowIfCancellationRequested();
                            throw new TimeoutException("The GitHub request timed out. Please try again.",
                                exception);
                        }
                        // A 403 with zero remaining requests is GitHub's rate limit; any other
                        // error status gets a message with its code.
                        using (var errorResponse = exception.Response as HttpWebResponse) {
                            if (errorResponse != null) {
                                if (errorResponse.StatusCode == HttpStatusCode.Forbidden &&
                                    errorResponse.Headers["X-RateLimit-Remaining"] == "0") {
                                    throw new InvalidDataException(
                                        "GitHub's public API rate limit has been reached. Please try again later.",
                                        exception);
                                }
                                throw new InvalidDataException("GitHub could not load the " + description +
                                    " (HTTP " + (int)errorResponse.StatusCode +
                                    "). Check that the repository and reference are public and exist.", exception);
                            }
                        }
                        // Reached when no HTTP response arrived at all, for example on DNS or
                        // connection failure.
                        throw new IOException("Could not reach GitHub. Check your connection and try again.", exception);
                    }
                    catch (OperationCanceledException) {
                        // Reached when ReadAsync observes the token; caller cancellation wins over
                        // the timeout message.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new TimeoutException("The GitHub request timed out. Please try again.");
                    }
                    catch (DecoderFallbackException exception) {
                        throw new InvalidDataException("The " + description + " is not valid UTF-8 text.", exception);
                    }
                }
            }
        }
    }
}
