/*
 * Answers the MCP resources/read method by turning a melsavel URI into a single text content
 * entry. HandleAsync reads the uri parameter. ParseRoute checks it with the nested UriComponents
 * parser and classifies it as a ResourceRoute. FetchPayloadAsync then builds the payload: a JSON
 * object describing a folder for the history, favorite and metrics routes, or the metrics board
 * guide string. Folder roots are resolved through MCPMainThread.RunAsync, while connection lookups
 * run on Task.Run. Once a uri string is present, success and any exception from parsing or
 * fetching are both written to the audit log before returning or rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// resources/read resolves a MelsaVel-owned URI to a surfaceable
    /// payload: a JSON description of the backing folder, or the metrics
    /// board guide as Markdown.
    ///
    /// History:  melsavel://history/{connection_id}
    /// Favorite: melsavel://favorite
    /// Metrics:  melsavel://metrics/{connection_id}
    /// Guide:    melsavel://docs/metrics-board
    /// </summary>
    public sealed class ResourcesReadHandler : IMCPMethodHandler
    {
        /// <summary>
        /// Picks which branch of FetchPayloadAsync builds the payload; only ParseRoute chooses a
        /// value.
        /// </summary>
        private enum ResourceRouteKind
        {
            History,
            Favorite,
            Metrics,
            MetricsBoardGuide
        }

        /// <summary>
        /// Parsed form of a resource URI. ConnectionId is Guid.Empty for Favorite and
        /// MetricsBoardGuide, which carry no connection.
        /// </summary>
        private sealed class ResourceRoute
        {
            public ResourceRoute(ResourceRouteKind kind, Guid connectionId)
            {
                Kind = kind;
                ConnectionId = connectionId;
            }

            public ResourceRouteKind Kind { get; }

            public Guid ConnectionId { get; }
        }

        /// <summary>
        /// Scope and session-state sets are built once and shared by every call, wrapped read-only
        /// so callers cannot change them.
        /// </summary>
        private static readonly IReadOnlyCollection<MCPScope> requiredScopes =
            new System.Collections.ObjectModel.ReadOnlyCollection<MCPScope>(
                new[] { MCPScope.ResourcesRead });
        private static readonly IReadOnlyCollection<MCPSessionAllowedState> allowedSessionStates =
            new System.Collections.ObjectModel.ReadOnlyCollection<MCPSessionAllowedState>(
                new[] { MCPSessionAllowedState.Ready });

        public ResourcesReadHandler(MCPToolServices services)
        {
        }

        public string Method => "resources/read";
        public IReadOnlyCollection<MCPScope> RequiredScopes => requiredScopes;
        public IReadOnlyCollection<MCPSessionAllowedState> AllowedSessionStates => allowedSessionStates;

        public async Task<JsonRpcMessage> HandleAsync(JsonValue @params, MCPRequestContext context)
        {
            // The null-conditional chain turns a null params or a missing uri key into null. That
            // is rejected here, before the try, so no audit entry is written for it.
            var uri = @params?["uri"]?.StringValue;
            if (uri == null)
                throw MCPProtocolError.InvalidParams("Missing required parameter: uri");

            try
            {
                var route = ParseRoute(uri);
                // Parsing runs first, so malformed or unknown URIs fail before any folder is
                // resolved or created.
                var responsePayload = await FetchPayloadAsync(route, context).ConfigureAwait(false);

                // The read result carries a `contents` array. Each entry includes
                // mimeType and text; the content is JSON-encoded with sorted
                // keys for byte-stable output.
                var text = EncodeJsonString(responsePayload);
                // Every route starts out as JSON; only the guide route, when its payload is a
                // string, switches to Markdown below.
                string mimeType = "application/json";
                // For the guide, text would otherwise be the guide wrapped as a quoted JSON string
                // literal, so it is replaced by the raw string.
                if (route.Kind == ResourceRouteKind.MetricsBoardGuide
                    && responsePayload.StringValue is string guide)
                {
                    // The guide is Markdown, not JSON — surface it as such
                    // rather than a JSON string literal.
                    text = guide;
                    mimeType = "text/markdown";
                }
                // The result holds exactly one contents entry, which echoes the uri as the caller
                // sent it, not a normalized form.
                var result = JsonValue.Object(
                    ("contents", JsonValue.Array(
                        JsonValue.Object(
                            ("uri", JsonValue.String(uri)),
                            ("mimeType", JsonValue.String(mimeType)),
                            ("text", JsonValue.String(text))))));

                MelsaVel.Info("resources/read uri=" + uri);
                // The success audit is written only after the whole result is built, so a failure
                // while shaping the result is audited as an error instead.
                MCPAuditLogger.LogResourceRead(
                    context.Principal.TokenId,
                    context.Principal.Metadata.Label,
                    context.Principal.Metadata.TokenPrefix,
                    context.Exchange.Context.ClientAddress.AuditDescription,
                    uri,
                    AuditStatus.Success,
                    null);
                return MCPMethodHandlerHelpers.SuccessResponse(context.RequestId, result);
            }
            catch (Exception ex)
            {
                // The failure audit records the exception message. The bare throw then rethrows
                // with its original stack, so protocol errors such as the not-found code reach the
                // caller unchanged.
                MCPAuditLogger.LogResourceRead(
                    context.Principal.TokenId,
                    context.Principal.Metadata.Label,
                    context.Principal.Metadata.TokenPrefix,
                    context.Exchange.Context.ClientAddress.AuditDescription,
                    uri,
                    AuditStatus.Error,
                    ex.Message);
                throw;
            }
        }

        private static ResourceRoute ParseRoute(string uri)
        {
            var components = UriComponents.Parse(uri);
            if (components == null)
                throw MCPProtocolError.InvalidParams("Malformed URI: " + uri);

            // A string without a scheme, such as favorite alone, parses with a null scheme and is
            // reported here as nil.
            if (!string.Equals(components.Scheme, "melsavel", StringComparison.Ordinal))
                throw MCPProtocolError.InvalidParams("Unsupported URI scheme: " + (components.Scheme ?? "nil"));

            if (components.Query != null)
                throw MCPProtocolError.InvalidParams("Resource URI query parameters are not supported");
            if (components.Fragment != null)
                throw MCPProtocolError.InvalidParams("Resource URI fragments are not supported");

            var segments = PathSegments(components);
            if (segments.Count == 1 && string.Equals(segments[0], "favorite", StringComparison.Ordinal))
            {
                return new ResourceRoute(ResourceRouteKind.Favorite, Guid.Empty);
            }

            // melsavel://docs/metrics-board — the agent guide for metrics
            // boards.
            if (segments.Count == 2
                && segments[0] == "docs" && segments[1] == "metrics-board")
            {
                return new ResourceRoute(ResourceRouteKind.MetricsBoardGuide, Guid.Empty);
            }

            // Any other count, such as zero for melsavel: alone or three segments, is an unknown
            // resource rather than bad params.
            if (segments.Count != 2)
                throw ResourceNotFound(uri);

            Guid connectionId;
            if (!MCPUuid.TryParse(segments[1], out connectionId))
                throw MCPProtocolError.InvalidParams("Invalid connection UUID in URI");

            switch (segments[0])
            {
                case "history":
                    return new ResourceRoute(ResourceRouteKind.History, connectionId);
                case "metrics":
                    return new ResourceRoute(ResourceRouteKind.Metrics, connectionId);
                default:
                    throw ResourceNotFound(uri);
            }
        }

        /// <summary>
        /// Builds the payload for a parsed route; connection routes go through authorization and a
        /// connection lookup before any path is built.
        /// </summary>
        private static async Task<JsonValue> FetchPayloadAsync(ResourceRoute route, MCPRequestContext context)
        {
            switch (route.Kind)
            {
                case ResourceRouteKind.History:
                {
                    // The license check comes before authorization and the connection lookup, so a
                    // disabled feature is reported without touching the connection.
                    if (LicensePolicy.IsDisabled(LicenseFeature.History))
                        throw MCPProtocolError.Forbidden("Query history is disabled by the license owner");
                    // Access to the connection is checked before its saved ID is read to build the
                    // folder name.
                    context.AuthorizeConnectionAccess(route.ConnectionId);
                    var folderName = await ConnectionFolderNameAsync(route.ConnectionId).ConfigureAwait(false);
                    // QueryResourceRootAsync also tries to create the History root before the
                    // connection folder name is joined onto it.
                    var root = await QueryResourceRootAsync("History").ConfigureAwait(false);
                    var folder = AppendingPathComponent(root, folderName);
                    return DirectoryPayload("history", "History/" + folderName, folder, route.ConnectionId, null);
                }
                case ResourceRouteKind.Favorite:
                {
                    var root = await QueryResourceRootAsync("Favorite").ConfigureAwait(false);
                    // Favorite points at the root itself: it sets shared to true and has no
                    // connection_id.
                    return DirectoryPayload("favorite", "Favorite", root, null, true);
                }
                case ResourceRouteKind.MetricsBoardGuide:
                    return JsonValue.String(
                        global::MelsaVel.Source.Windows.Metrics.Board.MetricsBoardSchema.AgentGuide());
                // This default branch serves Metrics. Unlike History it has no license gate, and
                // its root comes from MetricsResourceRootAsync, which does not create the folder.
                default:
                {
                    context.AuthorizeConnectionAccess(route.ConnectionId);
                    var folderName = await ConnectionFolderNameAsync(route.ConnectionId).ConfigureAwait(false);
                    var root = await MetricsResourceRootAsync("Metrics").ConfigureAwait(false);
                    var folder = AppendingPathComponent(root, folderName);
                    return DirectoryPayload("metrics", "Metrics/" + folderName, folder, route.ConnectionId, null);
                }
            }
        }

        /// <summary>
        /// Describes a path without listing it. exists is true for either a directory or a file,
        /// and is_directory only for a directory. connection_id and shared are added only when
        /// non-null, so history and metrics payloads carry connection_id and favorite carries
        /// shared. Any filesystem exception reports both flags as false instead of failing the
        /// read.
        /// </summary>
        private static JsonValue DirectoryPayload(string resource, string storage, string root,
            Guid? connectionId, bool? shared)
        {
            bool exists, isDirectory;
            try
            {
                isDirectory = Directory.Exists(root);
                exists = isDirectory || File.Exists(root);
            }
            catch (Exception) { exists = false; isDirectory = false; }

            var builder = new JsonObjectBuilder
            {
                { "resource", JsonValue.String(resource) },
                { "storage", JsonValue.String(storage) },
                { "root_path", JsonValue.String(root) },
                { "exists", JsonValue.Bool(exists) },
                { "is_directory", JsonValue.Bool(exists && isDirectory) }
            };
            if (connectionId.HasValue)
                builder.Add("connection_id", JsonValue.String(MCPUuid.Format(connectionId.Value)));
            if (shared.HasValue)
                builder.Add("shared", JsonValue.Bool(shared.Value));
            return builder.Build();
        }

        /// <summary>
        /// Resolves the History or Favorite root on the main thread and tries to create it there.
        /// Any other sub gives null, which EnsureFolder skips and the check below turns into an
        /// internal error.
        /// </summary>
        private static async Task<string> QueryResourceRootAsync(string sub)
        {
            var root = await MCPMainThread.RunAsync(() =>
            {
                string folder;
                switch (sub)
                {
                    case "History":
                        folder = global::MelsaVel.Source.Service.HistoryService.HistoryPath();
                        break;
                    case "Favorite":
                        folder = global::MelsaVel.Source.Service.HistoryService.FavoritePath();
                        break;
                    default:
                        folder = null;
                        break;
                }
                EnsureFolder(folder);
                return folder;
            }).ConfigureAwait(false);
            // Both null and an empty path count as unresolved.
            if (string.IsNullOrEmpty(root))
                throw MCPProtocolError.InternalError("Unable to resolve MelsaVel query path: " + sub);
            return root;
        }

        /// <summary>
        /// The metrics path is resolved on the main thread with the sub name passed through. It is
        /// not created, so the payload may report exists as false.
        /// </summary>
        private static async Task<string> MetricsResourceRootAsync(string sub)
        {
            var root = await MCPMainThread.RunAsync(() =>
                global::MelsaVel.Source.Service.SystemService.GetMetricsPath(sub)).ConfigureAwait(false);
            if (string.IsNullOrEmpty(root))
                throw MCPProtocolError.InternalError("Unable to resolve MelsaVel metrics path: " + sub);
            return root;
        }

        /// <summary>
        /// Looks up the connection on a pool thread. An unknown id is reported as InvalidParams. A
        /// connection with a null ID gives an empty name, so AppendingPathComponent yields the root
        /// followed by a backslash.
        /// </summary>
        private static Task<string> ConnectionFolderNameAsync(Guid connectionId)
        {
            // The folder name is the saved ID of the connection.
            return Task.Run(() =>
            {
                var connection = MCPConnectionResolver.ConnectionFor(connectionId);
                if (connection == null)
                    throw MCPProtocolError.InvalidParams("Unknown connection id: " + MCPUuid.Format(connectionId));
                return connection.ID ?? string.Empty;
            });
        }

        /// <summary>
        /// Best-effort creation: an empty path is a no-op, and any failure is only logged, so the
        /// read continues and DirectoryPayload reports the real state.
        /// </summary>
        private static void EnsureFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                // Folder creation is allowed to fail when the parent isn't
                // writable. The payload reports whether the folder exists.
                MelsaVel.Notice(
                    "resources/read could not create folder " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Example: C:\h plus abc gives C:\h\abc, while /data/ plus abc gives /data/abc, because a
        /// trailing slash of either kind is reused.
        /// </summary>
        private static string AppendingPathComponent(string root, string component)
        {
            // Join with '\\' unless the root already ends with a separator.
            if (root.EndsWith(@"\", StringComparison.Ordinal)
                || root.EndsWith("/", StringComparison.Ordinal))
                return root + component;
            return root + @"\" + component;
        }

        /// <summary>
        /// Host comes first, then the non-empty path pieces. Example: host metrics with path /x//y/
        /// gives [metrics, x, y].
        /// </summary>
        private static List<string> PathSegments(UriComponents components)
        {
            var list = new List<string>();
            if (!string.IsNullOrEmpty(components.Host))
                list.Add(components.Host);
            list.AddRange(components.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            return list;
        }

        /// <summary>
        /// Unknown resources get their own error code and a NotFound HTTP status, separate from the
        /// InvalidParams errors raised for malformed input.
        /// </summary>
        private static MCPProtocolError ResourceNotFound(string uri)
        {
            return new MCPProtocolError(-32004,
                "Unknown resource URI: " + uri, HttpStatus.NotFound);
        }

        /// <summary>
        /// This runs for every route, including the guide, whose JSON text is then replaced by the
        /// raw Markdown.
        /// </summary>
        private static string EncodeJsonString(JsonValue value)
        {
            return value.SortedKeysJson();
        }

        /// <summary>
        /// Minimal RFC 3986 URI shape parser: optional scheme, optional
        /// authority host, path, optional query and fragment. The host and
        /// path are percent-decoded with strict UTF-8; disallowed component
        /// characters reject the whole URI.
        /// </summary>
        private sealed class UriComponents
        {
            /// <summary>
            /// With no byte order mark and throwOnInvalidBytes set, invalid UTF-8 makes GetString
            /// throw, and PercentDecode turns that into a null parse.
            /// </summary>
            private static readonly System.Text.UTF8Encoding StrictUtf8 =
                new System.Text.UTF8Encoding(false, true);
            /// <summary>
            /// Base character sets for IsValidComponent; each component passes its own extra
            /// characters on top of these.
            /// </summary>
            private const string Unreserved =
                "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._~";
            private const string SubDelims = "!$&'()*+,;=";

            private UriComponents(string scheme, string host, string path, string query, string fragment)
            {
                Scheme = scheme;
                Host = host;
                Path = path;
                Query = query;
                Fragment = fragment;
            }

            public string Scheme { get; }
            public string Host { get; }
            public string Path { get; }
            public string Query { get; }
            public string Fragment { get; }

            public static UriComponents Parse(string text)
            {
                string rest = text;
                string fragment = null;

                int hashIdx = rest.IndexOf('#');
                if (hashIdx >= 0)
                {
                    fragment = rest.Substring(hashIdx + 1);
                    rest = rest.Substring(0, hashIdx);
                    if (!IsValidComponent(fragment, "/?:@"))
                        return null;
                }

                string query = null;
                int qIdx = rest.IndexOf('?');
                if (qIdx >= 0)
                {
                    query = rest.Substring(qIdx + 1);
                    rest = rest.Substring(0, qIdx);
                    if (!IsValidComponent(query, "/?:@"))
                        return null;
                }

                string scheme = null;
                int schIdx = rest.IndexOf(':');
                int slashIdx = rest.IndexOf('/');
                // A colon after the first slash belongs to the path, so a/b:c has no scheme.
                if (schIdx >= 0 && (slashIdx < 0 || schIdx < slashIdx))
                {
                    string candidate = rest.Substring(0, schIdx);
                    if (!IsValidScheme(candidate))
                        return null;
                    scheme = candidate;
                    rest = rest.Substring(schIdx + 1);
                }

                string host = null;
                if (rest.StartsWith("//", StringComparison.Ordinal))
                {
                    // The authority runs from after // up to the next slash, or to the end when
                    // there is none.
                    int authEnd = rest.IndexOf('/', 2);
                    string authority;
                    if (authEnd < 0)
                    {
                        authority = rest.Substring(2);
                        rest = string.Empty;
                    }
                    else
                    {
                        authority = rest.Substring(2, authEnd - 2);
                        rest = rest.Substring(authEnd);
                    }
                    string parsedHost = ParseAuthorityHost(authority);
                    if (parsedHost == null)
                        return null;
                    string decodedHost = PercentDecode(parsedHost);
                    if (decodedHost == null)
                        return null;
                    host = decodedHost;
                }

                // The path additionally allows slash, colon and @, and is checked before it is
                // percent-decoded.
                if (!IsValidComponent(rest, "/:@"))
                    return null;

                string path = PercentDecode(rest);
                if (path == null)
                    return null;

                return new UriComponents(scheme, host, path, query, fragment);
            }

            /// <summary>
            /// Drops any userinfo before the last @, splits off the port, and returns only the
            /// host. The port may be empty but otherwise must be all digits. Example: u@h:8080
            /// gives h, and [::1]:80 gives ::1.
            /// </summary>
            private static string ParseAuthorityHost(string authority)
            {
                string hostPort = authority;
                int lastAt = authority.LastIndexOf('@');
                if (lastAt >= 0)
                {
                    if (!IsValidComponent(authority.Substring(0, lastAt), ":"))
                        return null;
                    hostPort = authority.Substring(lastAt + 1);
                }

                string host;
                string port = null;
                if (hostPort.StartsWith("[", StringComparison.Ordinal))
                {
                    int closingBracket = hostPort.IndexOf(']');
                    if (closingBracket < 0)
                        return null;
                    string literal = hostPort.Substring(1, closingBracket - 1);
                    // Bracketed literals must be non-empty, may contain colons and may not contain
                    // percent escapes.
                    if (literal.Length == 0 || !IsValidComponent(literal, ":", false))
                        return null;
                    host = literal;
                    string after = hostPort.Substring(closingBracket + 1);
                    if (after.Length > 0)
                    {
                        if (after[0] != ':')
                            return null;
                        port = after.Substring(1);
                    }
                }
                else
                {
                    // Without brackets the last colon splits off the port, so h:1 gives host h and
                    // port 1.
                    int colon = hostPort.LastIndexOf(':');
                    if (colon >= 0)
                    {
                        port = hostPort.Substring(colon + 1);
                        host = hostPort.Substring(0, colon);
                    }
                    else
                    {
                        host = hostPort;
                    }
                    if (!IsValidComponent(host, string.Empty))
                        return null;
                }

                if (port != null)
                {
                    foreach (char c in port)
                        if (c < '0' || c > '9')
                            return null;
                }

                return host;
            }

            /// <summary>
            /// A scheme is an ASCII letter followed by letters, digits, plus, minus or dot; an
            /// empty candidate fails.
            /// </summary>
            private static bool IsValidScheme(string candidate)
            {
                if (candidate.Length == 0 || !IsAsciiLetter(candidate[0]))
                    return false;
                for (int i = 1; i < candidate.Length; i++)
                {
                    char c = candidate[i];
                    if (IsAsciiLetter(c) || (c >= '0' && c <= '9')
                        || c == '+' || c == '-' || c == '.')
                        continue;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Each % must be followed by two hex digits, which are then skipped; with allowPercent
            /// false any % fails. Example: a%2F passes, while a%2 fails because i + 2 reaches the
            /// length.
            /// </summary>
            private static bool IsValidComponent(string value, string extra, bool allowPercent = true)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    if (c == '%')
                    {
                        if (!allowPercent || i + 2 >= value.Length
                            || !IsHexDigit(value[i + 1]) || !IsHexDigit(value[i + 2]))
                            return false;
                        i += 2;
                        continue;
                    }
                    if (Unreserved.IndexOf(c) >= 0 || SubDelims.IndexOf(c) >= 0 || extra.IndexOf(c) >= 0)
                        continue;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Input without % is returned unchanged. Otherwise each %XY becomes one byte and every
            /// other char becomes the low byte of its value, and the bytes are decoded as strict
            /// UTF-8. Example: caf%C3%A9 decodes to café, and an invalid sequence gives null.
            /// </summary>
            private static string PercentDecode(string value)
            {
                if (value.IndexOf('%') < 0)
                    return value;
                var bytes = new List<byte>(value.Length);
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    if (c == '%' && i + 2 < value.Length)
                    {
                        bytes.Add((byte)((HexValue(value[i + 1]) << 4) | HexValue(value[i + 2])));
                        i += 2;
                    }
                    else
                    {
                        bytes.Add((byte)c);
                    }
                }
                try
                {
                    return StrictUtf8.GetString(bytes.ToArray());
                }
                catch (System.Text.DecoderFallbackException)
                {
                    return null;
                }
            }

            private static bool IsAsciiLetter(char c)
            {
                return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
            }

            private static bool IsHexDigit(char c)
            {
                return (c >= '0' && c <= '9')
                    || (c >= 'a' && c <= 'f')
                    || (c >= 'A' && c <= 'F');
            }

            /// <summary>
            /// Valid only after IsHexDigit has accepted c; any other char falls through to the
            /// uppercase branch.
            /// </summary>
            private static int HexValue(char c)
            {
                if (c >= '0' && c <= '9')
                    return c - '0';
                if (c >= 'a' && c <= 'f')
                    return c - 'a' + 10;
                return c - 'A' + 10;
            }
        }
    }
}
